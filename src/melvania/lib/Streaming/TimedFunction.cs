/*
 * Runs the callback on a single background thread while the caller waits on that call's own Done
 * event. Run places the call in m_call and signals m_go. The worker runs it, stores any exception
 * in the Call, clears m_busy and sets Done. An exception goes to onError and a timeout to
 * onTimeout, both on the caller's thread, and Run returns false in either case.
 */
using System;
using System.Threading;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// Runs a function on a worker thread and waits a limited time for it. While a call that
    /// timed out still runs, further calls fail at once.
    /// </summary>
    public class TimedFunction
    {
        class Call
        {
            internal object Arg;
            internal Exception Error;
            internal readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        readonly Action<object> m_fn;
        readonly int m_timeout;
        readonly Action<Exception> m_onError;
        readonly Action m_onTimeout;
        readonly AutoResetEvent m_go = new AutoResetEvent(false);
        readonly Thread m_worker;
        /// <summary>
        /// These fields are read and written by both threads without a lock, hence volatile.
        /// </summary>
        volatile Call m_call;
        volatile bool m_busy;
        volatile bool m_closed;

        public TimedFunction(Action<object> fn, int timeoutMs, Action<Exception> onError, Action onTimeout)
        {
            m_fn = fn;
            m_timeout = timeoutMs;
            m_onError = onError;
            m_onTimeout = onTimeout;
            // As a background thread, the worker does not keep the process alive.
            m_worker = new Thread(Work) { IsBackground = true, Name = "TimedFunction" };
            m_worker.Start();
        }

        public bool Run(object arg, string name)
        {
            if (m_closed || m_busy)
                return false;
            // A fresh Call for each run means a late finish of a timed-out call sets only its own
            // Done and error, never those of the next caller.
            var call = new Call { Arg = arg };
            m_busy = true;
            m_call = call;
            m_go.Set();
            // After a timeout the worker keeps running the callback, and m_busy stays true until
            // it returns.
            if (!call.Done.Wait(m_timeout))
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("TimedFunction {0}: no result after {1} ms", name, m_timeout);
                if (m_onTimeout != null)
                    m_onTimeout();
                return false;
            }
            if (call.Error != null)
            {
                if (m_onError != null)
                    m_onError(call.Error);
                return false;
            }
            return true;
        }

        void Work()
        {
            while (true)
            {
                m_go.WaitOne();
                // Close sets m_closed before signalling, so a waiting worker exits. A worker still
                // inside a call finishes it, returns to WaitOne, finds m_go already set, and
                // exits.
                if (m_closed)
                    return;
                var call = m_call;
                try
                {
                    m_fn(call.Arg);
                }
                catch (Exception e)
                {
                    call.Error = e;
                }
                // m_busy is cleared before Done is set, so a caller woken by Done can start
                // another Run straight away.
                m_busy = false;
                call.Done.Set();
            }
        }

        /// <summary>
        /// Lets the worker end; does not wait for it.
        /// </summary>
        public void Close()
        {
            m_closed = true;
            m_go.Set();
        }
    }
}
