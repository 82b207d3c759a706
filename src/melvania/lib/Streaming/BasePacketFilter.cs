/*
 * Base for a packet filter: the constructor builds pins from DeclareInPin and DeclareBaseOutPin
 * attributes on the concrete type and joins the chain if one is given. Start runs one background
 * thread per PacketInputPin; each thread takes samples, hands them to ProcessSample and releases
 * them, treating a null sample as end of stream. A failed sample goes to OnInnerError, whose
 * default logs, sets StopEvent and halts processing while samples are still drained and released.
 * Stop sets the flag, closes the input pins and waits briefly for the threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// A filter with pins declared by attributes; each input pin is drained by its own thread.
    /// </summary>
    public abstract class BasePacketFilter
    {
        const int EmptyQueueTimeout = 10000;

        readonly string m_name;
        readonly Dictionary<string, IPin> m_inPins = new Dictionary<string, IPin>();
        readonly Dictionary<string, IPin> m_outPins = new Dictionary<string, IPin>();
        readonly List<Thread> m_threads = new List<Thread>();
        readonly ManualResetEventSlim m_stopEvent = new ManualResetEventSlim(false);
        readonly ManualResetEventSlim m_eosEvent = new ManualResetEventSlim(false);
        volatile bool m_stopped;
        bool m_failed;
        long m_nReceived;
        long m_nProcessed;
        long m_nErrors;

        protected BasePacketFilter(string name, IFilterChain chain)
        {
            m_name = name;
            // Each input pin type needs a constructor taking the filter, the name and the queue
            // depth, or Activator throws; attributes inherited from base classes count too, and a
            // repeated name keeps the last pin.
            foreach (DeclareInPinAttribute a in GetType().GetCustomAttributes(typeof(DeclareInPinAttribute), true))
                m_inPins[a.Name] = (IPin)Activator.CreateInstance(a.PinType, this, a.Name, a.QueueDepth);
            foreach (DeclareBaseOutPinAttribute a in GetType().GetCustomAttributes(typeof(DeclareBaseOutPinAttribute), true))
                m_outPins[a.Name] = new BaseOutputPin(a.Name);
            if (chain != null)
                chain.AddFilter(this);
        }

        public string Name
        {
            get { return m_name; }
        }

        public IDictionary<string, IPin> InPins
        {
            get { return m_inPins; }
        }

        public IDictionary<string, IPin> OutPins
        {
            get { return m_outPins; }
        }

        /// <summary>
        /// Set when the filter asks its chain to stop.
        /// </summary>
        public ManualResetEventSlim StopEvent
        {
            get { return m_stopEvent; }
        }

        /// <summary>
        /// Set when an end of stream has passed this filter.
        /// </summary>
        public ManualResetEventSlim EndOfStreamEvent
        {
            get { return m_eosEvent; }
        }

        public bool Stopped
        {
            get { return m_stopped; }
        }

        public void WriteToLog(string s)
        {
            melvania.lib.HWEnv.HWEnv.WriteLine("{0}: {1}", m_name, s);
        }

        public void Start()
        {
            m_stopped = false;
            foreach (IPin p in m_inPins.Values)
            {
                var pin = p as PacketInputPin;
                if (pin == null)
                    continue;
                var t = new Thread(() => Loop(pin)) { IsBackground = true, Name = m_name + "." + pin.Name };
                m_threads.Add(t);
                t.Start();
            }
        }

        void Loop(PacketInputPin pin)
        {
            while (!m_stopped)
            {
                PacketSample s;
                // On timeout, OnEmptyQueue runs unless stopping, and the loop then re-checks the
                // flag and waits again.
                if (!pin.TryTake(out s, EmptyQueueTimeout))
                {
                    if (!m_stopped)
                        OnEmptyQueue();
                    continue;
                }
                // A null sample marks end of stream; the loop keeps running, so later samples and
                // later ends of stream are still handled.
                if (s == null)
                {
                    OnReceiveEndOfStream(pin.Name);
                    m_eosEvent.Set();
                    continue;
                }
                m_nReceived++;
                try
                {
                    // After a failure or Stop, samples are still counted as received and released,
                    // but never processed.
                    if (!m_failed && !m_stopped)
                    {
                        Exception err = null;
                        bool ok;
                        try
                        {
                            // A thrown exception and a false return both count as errors; err
                            // stays null for a false return, and OnInnerError returning true keeps
                            // the filter processing.
                            ok = ProcessSample(s);
                        }
                        catch (Exception e)
                        {
                            ok = false;
                            err = e;
                        }
                        if (ok)
                            m_nProcessed++;
                        else
                        {
                            m_nErrors++;
                            m_failed = !OnInnerError(err);
                        }
                    }
                }
                finally
                {
                    // Runs whatever the outcome, so each sample taken from the pin is released
                    // here exactly once.
                    s.Release();
                }
            }
            // Reached only after the loop sees m_stopped.
            pin.Flush();
        }

        public virtual void OnEmptyQueue()
        {
        }

        /// <summary>
        /// Passes the upstream format and packet size on to the output pins.
        /// </summary>
        public virtual void OnInPinAfterReceiveConnection(IPin pin)
        {
            foreach (IPin p in m_outPins.Values)
            {
                var op = p as BaseOutputPin;
                // With several inputs, the output pins keep the format and size of the most recent
                // connection.
                op.Format = pin.Format;
                op.PacketSize = pin.PacketSize;
            }
        }

        public virtual bool OnReceiveEndOfStream(string pin)
        {
            return ProcessEndOfStream(pin);
        }

        /// <summary>
        /// Ends the input threads; waits for them only briefly.
        /// </summary>
        public virtual void Stop()
        {
            m_stopped = true;
            foreach (var p in m_inPins.Values.OfType<PacketInputPin>())
                p.Close();
            foreach (var t in m_threads)
                if (t != Thread.CurrentThread)
                    t.Join(1000);
            // Clearing the list lets a later Start create fresh threads.
            m_threads.Clear();
        }

        public virtual void PrintStatistics(TextWriter log)
        {
            log.WriteLine("Filter {0}: received {1}, processed {2}, errors {3}", m_name, m_nReceived, m_nProcessed, m_nErrors);
        }

        protected abstract bool ProcessSample(PacketSample sample);

        protected virtual bool OnInnerError(Exception e)
        {
            // e is null when ProcessSample returned false rather than throwing.
            WriteToLog("Error in filter: " + (e != null ? e.Message : "ProcessSample failed"));
            m_stopEvent.Set();
            return false;
        }

        protected virtual bool ProcessEndOfStream(string name)
        {
            // BaseOutputPin forwards only its first end of stream, so when several input pins end,
            // one end of stream goes downstream.
            foreach (IPin p in m_outPins.Values)
                ((BaseOutputPin)p).DeliverEndOfStream();
            return true;
        }
    }
}
