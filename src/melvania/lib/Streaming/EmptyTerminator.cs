namespace melvania.lib.Streaming
{
    /// <summary>
    /// Ends a chain that has no record file: samples are dropped.
    /// </summary>
    [DeclareInPin("IN", typeof(PacketInputPin), 50)]
    public class EmptyTerminator : BasePacketFilter
    {
        public EmptyTerminator(IFilterChain chain) : base("EmptyTerminator", chain)
        {
        }

        protected override bool ProcessSample(PacketSample sample)
        {
            return true;
        }
    }
}
