/*
 * Provides a cross-process heartbeat through a named manual-reset event. A background thread in
 * the owning process sets the event about every period milliseconds unless paused. A monitoring
 * process calls IsAlive, which tests and resets the event, so the next check succeeds only if a
 * heartbeat came in between. Pause and Continue gate the thread through a second, unnamed event.
 */
using System;
using System.Threading;
using norlania.lib.log;
using System.Reflection;

namespace norlania.lib.system
{
    public class WatchDog : IDisposable, IWatchDogControl
    {
        private static readonly IBSILog m_log =
              NORLANIALog.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static WatchDog Default = null;
        private Thread watchDogAutoUpdate;
        private EventWaitHandle watchDogEvent;
        private EventWaitHandle continueEvent;
        private int period;

        public WatchDog(string _name, int _period)
        {
            try
            {
                // The event starts signalled, so a check made before the first heartbeat still
                // sees the process as alive; an existing event of this name is opened instead of
                // created.
                watchDogEvent = new EventWaitHandle(true, EventResetMode.ManualReset, _name);
                continueEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
                period = _period;
                watchDogAutoUpdate = new Thread(_UpdateStatus);
                watchDogAutoUpdate.IsBackground = true;
                watchDogAutoUpdate.Start();
                m_log.Info("WatchDog started: " + _name);

            }
            catch (Exception e)
            {
                m_log.Error("Can not start WatchDog: " + e.Message, e);
            }
        }

        public void Stop()
        {
        }

        public void Start()
        {
        }


        public void MarkActive()
        {
            watchDogEvent.Set();
        }

        public void Pause()
        {
            continueEvent.Reset();
        }

        public void Continue()
        {
            continueEvent.Set();
        }

        public bool IsPaused()
        {
            return !continueEvent.WaitOne(0);
        }

        /// <summary>
        /// The monitor must check less often than period. With a period of 1000, checks every 5000
        /// ms find each reset undone in time, while checks every 500 ms can find the event still
        /// cleared and report false.
        /// </summary>
        public static bool IsAlive(string _name)
        {
            try
            {
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(_name);
                if (ewh.WaitOne(0))
                {
                    ewh.Reset();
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
                // A missing event counts as alive, so an owner that has not yet created its event
                // is not reported dead; IsAvailable tells these cases apart.
                return true; //Too fast restart!
            }
            catch (Exception e)
            {
                m_log.Error("WatchDog: " + e.Message, e);
            }
            return true;
        }

        public static bool IsAvailable(string _name)
        {
            try
            {
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(_name);
                ewh.Close();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                watchDogEvent.Close();
                // Nulling the field ends the heartbeat loop at its next check, and a MarkActive on
                // the closed handle throws, which also ends the loop.
                watchDogEvent = null;
                watchDogAutoUpdate.Abort();
            }
            catch (Exception e)
            {
                m_log.Error("WatchDog dispose: " + e.Message);
            }
        }

        private void _UpdateStatus()
        {
            try
            {
                while (watchDogEvent != null)
                {
                    // Blocks indefinitely while paused, so no heartbeats are sent and the next
                    // IsAlive check after a reset reports the process as not alive.
                    continueEvent.WaitOne(Timeout.Infinite);
                    MarkActive();
                    Thread.Sleep(period);
                }
            }
            catch (Exception e)
            {
                m_log.Info("WatchDog exit: " + e.Message);
            }
        }
    }
}
