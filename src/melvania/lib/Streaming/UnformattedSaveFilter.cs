namespace melvania.lib.Streaming
{
    /// <summary>
    /// Ends a chain by writing each sample's words, as they are, to a record file; the file is
    /// left open.
    /// </summary>
    [DeclareInPin("IN", typeof(PacketInputPin), 50)]
    public class UnformattedSaveFilter : BasePacketFilter
    {
        readonly IRecFile m_file;

        public UnformattedSaveFilter(IFilterChain chain, IRecFile file) : base("UnformattedSave", chain)
        {
            m_file = file;
        }

        protected override bool ProcessSample(PacketSample sample)
        {
            if (sample.PayLoadCountQuads > 0)
                m_file.AddRaw(sample.GetIntPtrBuf(), (int)sample.PayLoadCountQuads * 4);
            return true;
        }
    }
}
