namespace melvania.sc.HWCore
{
    /// <summary>
    /// The BY7x map: the common registers plus nStreams stream registers (ASTRM) and, when
    /// withAroth, as many AROTH registers.
    /// </summary>
    public class MCBspRegistersBY : MCBspRegistersBase
    {
        public MCBspRegistersBY(IMCBspModule owner, string name, int nStreams, bool withAroth)
            : base(owner, name)
        {
            ASTRM = new ADCRegister[nStreams];
            for (int i = 0; i < nStreams; i++)
            {
                ASTRM[i] = new ADCRegister(this, "ASTRM" + i, 0x16 + (uint)i);
                new CSRField(ASTRM[i], "CFG", 0, 16);
            }
            if (withAroth)
            {
                AROTH = new RegisterAROTH[nStreams];
                for (int i = 0; i < nStreams; i++)
                    AROTH[i] = new RegisterAROTH(this, "AROTH" + i, 0x1a + (uint)i);
            }
        }
    }
}
