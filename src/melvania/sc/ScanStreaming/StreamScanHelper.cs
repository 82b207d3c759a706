using melvania.lib.Streaming;

namespace melvania.sc.ScanStreaming
{
    /// <summary>
    /// Head of a scan chain: a stream source with one output pin. Start begins the delivery,
    /// Stop ends it; the source sends the end of stream when it stops or runs out.
    /// </summary>
    public abstract class StreamScanHelper : IFilterChain
    {
        readonly BaseOutputPin m_out = new BaseOutputPin("OUT");

        public BaseOutputPin OutputPin
        {
            get { return m_out; }
        }

        public void AddFilter(BasePacketFilter filter)
        {
        }

        public abstract void Start();

        public abstract void Stop();
    }
}
