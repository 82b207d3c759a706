using System.Collections;

using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The 24-bit bipolar input of the BP07 receiver.
    /// </summary>
    public class CygnalADC24B_07 : CygnalADC24B
    {
        public CygnalADC24B_07(string name, CBUSStation st, Hashtable prm, int ch, double k, double off, double rng)
            : base(name, st, prm, ch, k, off, rng)
        {
        }
    }
}
