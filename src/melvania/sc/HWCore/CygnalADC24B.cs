using System.Collections;

using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A 24-bit bipolar input in offset binary: code 0x800000 is zero.
    /// </summary>
    public class CygnalADC24B : CygnalADC24
    {
        public CygnalADC24B(string name, CBUSStation st, Hashtable prm, int ch, double k, double off, double rng)
            : base(name, st, prm, ch, k, off, rng)
        {
        }

        protected override double FullScale
        {
            get { return 1 << 23; }
        }

        protected override double Raw()
        {
            return (Station.RDAT(Channel) & 0xFFFFFF) - (1 << 23);
        }
    }
}
