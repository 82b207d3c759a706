/*
 * A 24-bit input. It is calibrated like CygnalADC10, but its K = 0 path divides by 2^24 instead of
 * 1024.
 */
using System.Collections;

using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A 24-bit unipolar input.
    /// </summary>
    public class CygnalADC24 : CygnalADC10
    {
        public CygnalADC24(string name, CBUSStation st, Hashtable prm, int ch, double k, double off, double rng)
            : base(name, st, prm, ch, k, off, rng)
        {
        }

        protected override double FullScale
        {
            // 1 << 24 = 16777216 counts at full scale.
            get { return 1 << 24; }
        }
    }
}
