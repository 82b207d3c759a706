using System;
using System.Collections;

using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A 10-bit input whose station description may calibrate it: the ADC10 table entry named by
    /// the channel number is its factor K, replacing the builder's nominal one (1 when none is given).
    /// </summary>
    public class CygnalADC10 : CygnalADC
    {
        public CygnalADC10(string name, CBUSStation st, Hashtable prm, int ch, double k, double off, double rng)
            : base(name, st, ch, k, off, rng)
        {
            object cal = prm == null ? null : prm[ch.ToString()];
            if (cal != null)
                K = Convert.ToDouble(cal, System.Globalization.CultureInfo.InvariantCulture);
        }

        public CygnalADC10(string name, CBUSStation st, Hashtable prm, int ch) : this(name, st, prm, ch, 1.0, 0.0, 0.0)
        {
        }

        public CygnalADC10(CBUSStation st, Hashtable prm, int ch) : this(st.StationName, st, prm, ch)
        {
        }
    }
}
