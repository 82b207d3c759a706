/*
 * Runs a one-shot System.Timers.Timer with a message, guarding against a second Start while one is
 * active. The timer object is built once and reused; the Elapsed handler only stops it, and the
 * running flag is cleared only by Stop.
 */
using System;
using System.Timers;

using melvania.lib.Gen;

namespace melvania.processing.mflib.common
{
    public class TimeoutHandler
    {
        System.Timers.Timer m_timer;
        string m_msg;
        bool m_qrun;
        public void Start(int time, string msg)
        {
            // A Start while the flag is still set is logged with the earlier message and ignored,
            // so the running interval is not reset.
            if (m_qrun)
            {
                LogWin.Default.LogEx.WriteLine("Recursive start of Timeout: " + m_msg);
                return;
            }
            if (m_timer == null)
            {
                m_timer = new System.Timers.Timer();
                m_timer.Elapsed += new
                ElapsedEventHandler(TimerEventProcessor);
            }
            m_msg = msg;
            // System.Timers.Timer takes its interval in milliseconds.
            m_timer.Interval = time;
            m_timer.Start();
            m_qrun = true;
        }
        private void TimerEventProcessor(Object myObject, ElapsedEventArgs
        myEventArgs) {
            if (m_timer == null || !m_timer.Enabled) return;
            m_timer.Stop();
        }
        public void Stop()
        {
            if (m_timer != null)
                m_timer.Stop();
            m_qrun = false;
        }
    }

}
