namespace melvania.sc.HWCore
{
    /// <summary>
    /// The converter (BA) board on the LVDS side of a communication module. Its registers sit in
    /// the module's SPI space from SpiBase on; building it makes it the module's LVDS side.
    /// </summary>
    public class LVDSModule : ModuleBase
    {
        public const uint SpiBase = 0x20;

        protected readonly IMCBspModule m_mbsp;
        public readonly BAVersion Version;
        public readonly BARegisters _RegistersCommon;

        public LVDSModule(IMCBspModule mbsp, BAVersion ver)
            : base(ver.ToString())
        {
            m_mbsp = mbsp;
            Version = ver;
            _RegistersCommon = new BARegisters(this, Name);
            mbsp.LVDS = this;
        }

        public bool SpiWrite(uint offset, ushort data)
        {
            return m_mbsp.MCBsp.SpiWrite((int)(SpiBase + offset), data);
        }

        public ushort SpiRead(uint offset)
        {
            return m_mbsp.MCBsp.SpiRead((int)(SpiBase + offset));
        }

        /// <summary>
        /// Writes the main CSR as built (reset asserted), releases reset and sets the reference
        /// divider.
        /// </summary>
        public override TimeStamp PrepareForScan()
        {
            var r = _RegistersCommon;
            r.MAINCSR.RESET.SetOn();
            r.MAINCSR.Sync();
            r.MAINCSR.RESET.SetOff();
            r.MAINCSR.Sync();
            r.REFDIV.Sync();
            return base.PrepareForScan();
        }
    }
}
