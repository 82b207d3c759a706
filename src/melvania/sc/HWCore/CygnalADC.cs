using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// One ADC input of a station's Cygnal controller, read through RDAT(Channel). With a factor K
    /// the value is raw * K + Offset; with K = 0, Offset is the reference voltage and Range the
    /// input's transfer factor: raw * Offset / FullScale / Range.
    /// </summary>
    public class CygnalADC
    {
        public readonly string Name;
        public readonly CBUSStation Station;
        public readonly int Channel;
        public double K, Offset, Range;

        public CygnalADC(string name, CBUSStation st, int ch, double k, double off, double rng)
        {
            Name = name;
            Station = st;
            Channel = ch;
            K = k;
            Offset = off;
            Range = rng;
        }

        protected virtual double FullScale
        {
            get { return 1024.0; }
        }

        protected virtual double Raw()
        {
            return Station.RDAT(Channel);
        }

        public double Read()
        {
            double raw = Raw();
            if (K != 0)
                return raw * K + Offset;
            double v = raw * Offset / FullScale;
            return Range != 0 ? v / Range : v;
        }
    }
}
