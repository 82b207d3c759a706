/*
 * Keeps an ordered list of packet filters behind a head chain and drives them as a unit. Connect
 * wires the head's output pin to the first filter, then each filter to the next. Start, Stop and
 * PrintStatistics go through the filters in the order they were added. The segment's own OutputPin
 * is where a following segment attaches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// Filters that register with the segment are connected in their order, the first to the
    /// head's output pin.
    /// </summary>
    public class ChainSegment : IFilterChain
    {
        readonly IFilterChain m_head;
        readonly List<BasePacketFilter> m_filters = new List<BasePacketFilter>();

        public ChainSegment(IFilterChain head)
        {
            m_head = head;
        }

        public BaseOutputPin OutputPin
        {
            get
            {
                var last = m_filters.LastOrDefault();
                // With no filters the head's pin is passed through. Otherwise it is the last
                // filter's first output pin, which is null for a filter that declares none.
                return last == null ? m_head.OutputPin : last.OutPins.Values.OfType<BaseOutputPin>().FirstOrDefault();
            }
        }

        public void AddFilter(BasePacketFilter filter)
        {
            m_filters.Add(filter);
        }

        public virtual void BuildChainComponents()
        {
            // Emptying the list means filters added earlier are dropped from Connect, Start and
            // Stop.
            m_filters.Clear();
        }

        public void Connect()
        {
            // If a filter has no output pin, prev becomes null and the filter after it is left
            // unconnected. A filter with no PacketInputPin is skipped as a target but still passes
            // its output on.
            var prev = m_head.OutputPin;
            foreach (var f in m_filters)
            {
                var inp = f.InPins.Values.OfType<PacketInputPin>().FirstOrDefault();
                if (prev != null && inp != null)
                    prev.Connect(inp);
                prev = f.OutPins.Values.OfType<BaseOutputPin>().FirstOrDefault();
            }
        }

        public void Start()
        {
            foreach (var f in m_filters)
                f.Start();
        }

        public bool StopRequested
        {
            get { return m_filters.Any(f => f.StopEvent.IsSet); }
        }

        public bool WaitForEndOfStream(int timeoutMs)
        {
            // An empty segment reports end of stream at once. Otherwise only the last filter's
            // event counts.
            return m_filters.Count == 0 || m_filters[m_filters.Count - 1].EndOfStreamEvent.Wait(timeoutMs);
        }

        public void Stop()
        {
            foreach (var f in m_filters)
                f.Stop();
        }

        public virtual void PrintStatistics(TextWriter log)
        {
            foreach (var f in m_filters)
                f.PrintStatistics(log);
        }
    }
}
