namespace bs.CorrLib
{
    /// <summary>
    /// Amplitude-distance correction of one channel: the offset interpolated from the channel's
    /// table at the point's amplitude is subtracted from the distance.
    /// </summary>
    public class CorrectorVD
    {
        double[] m_table;

        public CorrectorVD(IRayCorrData data)
        {
            RayCorrData rd = data as RayCorrData;
            m_table = rd == null ? null : rd.AmpDistTable;
        }

        public object CorrectAD(AmpDistPT pt, CorrectionOperation op)
        {
            if (m_table == null || m_table.Length < 2) return new AmpDistPT(pt.Amp, pt.Dist);
            double a = pt.Amp >> 16;
            int n = m_table.Length / 2;
            double off = m_table[1];
            if (a >= m_table[2 * (n - 1)]) off = m_table[2 * n - 1];
            else
                for (int i = 1; i < n; i++)
                    if (a < m_table[2 * i])
                    {
                        double a0 = m_table[2 * i - 2], a1 = m_table[2 * i];
                        double t = a <= a0 ? 0 : (a - a0) / (a1 - a0);
                        off = m_table[2 * i - 1] + t * (m_table[2 * i + 1] - m_table[2 * i - 1]);
                        break;
                    }
            return new AmpDistPT(pt.Amp, pt.Dist - off);
        }
    }
}
