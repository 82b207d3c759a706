namespace melvania.sc.HWCore
{
    /// <summary>
    /// The registers every BA converter board has: main CSR, reference divider and version.
    /// </summary>
    public class BARegisters : ADCRegisters
    {
        public MAINCSRBase MAINCSR;
        public RefDivider REFDIV;
        public RegisterVERnumADC VERnum;

        public BARegisters(LVDSModule parent, string name)
            : base(parent, name)
        {
            MAINCSR = new MAINCSRBase(this, 0x00);
            REFDIV = new RefDivider(this, "REFDIV", 0x01);
            VERnum = new RegisterVERnumADC(this, "VERnum", 0x1f);
        }
    }
}
