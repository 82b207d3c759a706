using System;
using System.IO;

namespace bs.CorrLib
{
    /// <summary>
    /// Multi-frequency phase unwrapping. Phases are 2^32 per turn; wavelengths in um per turn.
    /// Distances are given as fractions of LAmb, the longest unambiguous range of the set.
    /// </summary>
    public class MFResolver
    {
        int[] m_wl;
        int m_main;
        public double LAmb;

        public MFResolver(int[] wavelengths)
        {
            m_wl = wavelengths;
            m_main = 0;
            LAmb = m_wl.Length > 0 ? m_wl[0] : 1;
            for (int i = 0; i < m_wl.Length; i++)
            {
                if (m_wl[i] < m_wl[m_main]) m_main = i;
                for (int j = 0; j < i; j++)
                    if (m_wl[i] != m_wl[j])
                        LAmb = Math.Max(LAmb, (double)m_wl[i] * m_wl[j] / Math.Abs(m_wl[i] - m_wl[j]));
                LAmb = Math.Max(LAmb, m_wl[i]);
            }
        }

        static double Turns(int ph)
        {
            return ph / 4294967296.0;
        }

        static double Fold(double t)
        {
            return t - Math.Round(t);
        }

        public double GetMinErr()
        {
            return 0.25 * 0.25 * Math.Max(1, m_wl.Length - 1);
        }

        /// <summary>
        /// Sum of the squared phase misfits (turns) of the distance t*LAmb on every frequency.
        /// </summary>
        public double GetErr(int[] ph, double t)
        {
            double e = 0;
            for (int i = 0; i < m_wl.Length; i++)
            {
                double r = Fold(t * LAmb / m_wl[i] - Turns(ph[i]));
                e += r * r;
            }
            return e;
        }

        /// <summary>
        /// The distance, as a fraction of LAmb within [c - 0.5, c + 0.5), whose phases fit best;
        /// candidates are the whole turns of the shortest wavelength; amp does not weight the fit.
        /// </summary>
        public double GetSyntPhase(int[] ph, double c, int amp)
        {
            double err;
            return Best(ph, c, out err);
        }

        public void GetSyntPhase(int[] ph, ref double full, ref double beatErr)
        {
            full = Best(ph, 0.5, out beatErr);
        }

        double Best(int[] ph, double c, out double err)
        {
            err = 0;
            if (m_wl.Length == 0) return 0;
            double wl = m_wl[m_main];
            double start = (c - 0.5) * LAmb;
            double d0 = (Math.Floor((start / wl) - Turns(ph[m_main])) + Turns(ph[m_main])) * wl;
            if (d0 < start) d0 += wl;
            double best = d0, be = double.MaxValue;
            for (double d = d0; d < start + LAmb; d += wl)
            {
                double e = GetErr(ph, d / LAmb);
                if (e < be) { be = e; best = d; }
            }
            err = be;
            return best / LAmb;
        }

        /// <summary>
        /// The distance step, in LAmb units, of the phase steps dph on the shortest wavelength.
        /// </summary>
        public double GetDPhase(int[] dph)
        {
            return m_wl.Length == 0 ? 0 : Turns(dph[m_main]) * m_wl[m_main] / LAmb;
        }

        public void PrintResult(TextWriter tw)
        {
            tw.WriteLine("MFResolver: {0} frequencies, LAmb = {1:F0} um", m_wl.Length, LAmb);
        }
    }
}
