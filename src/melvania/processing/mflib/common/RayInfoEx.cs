using bs.CorrLib;
using melvania.lib.Interfaces;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// What the processing needs to know of the instrument: the deflector, the measuring channels,
    /// the unwrapping of their phases and the range limit; there is no noise table.
    /// </summary>
    public class RayInfoEx
    {
        public IRayDeflector Deflector;
        IRayCorrData[] m_channels;
        MFResolver m_resolver;
        public double MaxResolveDist = 2e9;

        public RayInfoEx(IRayDeflector deflector, IRayCorrData[] channels)
        {
            Deflector = deflector;
            m_channels = channels ?? new IRayCorrData[0];
            int[] wl = new int[m_channels.Length];
            for (int i = 0; i < wl.Length; i++) wl[i] = m_channels[i].WaveLength;
            m_resolver = new MFResolver(wl);
        }

        public int NFreqs()
        {
            return m_channels.Length;
        }

        public MFResolver GetResolver()
        {
            return m_resolver;
        }

        /// <summary>
        /// Channel i; without channels, a neutral one (no correction).
        /// </summary>
        public IRayCorrData Corrector(int i)
        {
            return i < m_channels.Length ? m_channels[i] : new RayCorrData(1, 0);
        }

        public void GetNoiseCorrecction(ref double maxDist, ref double[] table)
        {
            maxDist = MaxResolveDist;
        }
    }
}
