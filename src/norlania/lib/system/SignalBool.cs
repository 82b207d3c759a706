/*
 * Exposes a named manual-reset event as a boolean flag that other processes can read or change by
 * name. An instance creates or opens the event and owns its handle until Dispose. The static
 * GetState and SetState open an existing event only briefly, so they work only while some process
 * holds it open. Errors are swallowed and read as false.
 */
using System;
using System.Threading;
using norlania.lib.log;
using System.Reflection;

namespace norlania.lib.system
{
    public class SignalBool : IDisposable
    {
        private static readonly IBSILog m_log =
              NORLANIALog.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        EventWaitHandle signalEvent;

        public SignalBool(String _name, bool _state)
        {
            // If an event with this name already exists, it is opened and _state is ignored, so
            // the event keeps its current state.
            signalEvent = new EventWaitHandle(_state, EventResetMode.ManualReset, _name);
        }

        public bool State
        {
            get
            {
                try
                {
                    // A zero timeout tests without blocking, and a manual-reset event stays
                    // signalled, so reading never clears the flag.
                    if (signalEvent.WaitOne(0)) return true; //alive
                    return false;
                }
                catch (Exception)
                {
                    return false; //error
                }
            }
            set
            {
                try
                {
                    if (value)
                    {
                        signalEvent.Set();
                    }
                    else
                    {
                        signalEvent.Reset();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool GetState(string _name)
        {
            try
            {
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(_name);
                if (ewh.WaitOne(0))
                {
                    ewh.Close();
                    return true;
                }
                else
                {
                    ewh.Close();
                }
                return false;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No event by that name exists, for example because its owner has not created it
                // yet or has already closed it.
                return false; //Too fast restart!
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SetState(string _name, bool _state)
        {
            try
            {
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(_name);
                if (_state)
                {
                    ewh.Set();
                }
                else
                {
                    ewh.Reset();
                }
                ewh.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (signalEvent != null) signalEvent.Close();
        }
    }
}
