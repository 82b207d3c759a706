/*
 * Gathers, over many points, the phase errors of each frequency relative to the last one and finds
 * where they cluster. For each point SetPointInfo must come first, then SetPoint once per
 * frequency in order 0 to nf-1. A point counts only if its angle is outside ±MIN_ANGLE, every
 * amplitude is in range, no frequency is skipped and the collector is not full.
 */
using System;

using melvania.lib.Gen;
using melvania.CorrLib;
using melvania.processing.mflib;
using melvania.processing.mflib.common;
using norlania.lib.math;

namespace melvania.processing.mflib.resolve
{
    public class MFCollectDisparities : ITBProc
    {
        public MFCollectDisparities(RayInfoEx _corr)
        {
            m_nf = _corr.NFreqs();
            m_wl = new int[m_nf];
            for (int nf = 0; nf < m_nf; nf++)
                m_wl[nf] = _corr.Corrector(nf).WaveLength;
            m_errs = new int[m_nf];
            m_ferrs = new double[m_nf - 1];
            m_fdp = new FindDensePoint(m_nf - 1);
        }

        public void SetPointInfo(int n, int ax, int ay,
          int dist, int flag)
        {
            const int MIN_ANGLE = 0x2000000;    

            // Each point starts good here and can only be turned bad by its SetPoint calls.
            m_goodpoint = !m_fdp.IsFull() && (ay > MIN_ANGLE || ay < -MIN_ANGLE);
            m_nextfr = 0;
        }

        public void SetPoint(int n, int _nfr,
         int am,
         int ph, int err)
        {
            const int MIN_AMP = 0xC80000;
            const int MAX_AMP = 0x4A380000;
            if (_nfr != m_nextfr || am < MIN_AMP || am > MAX_AMP)
                m_goodpoint = false;
            m_errs[_nfr] = err;
            m_nextfr++;
            if (m_nextfr == m_nf && m_goodpoint)
            {
                int low = m_errs[m_nf - 1];
                for (int i = 0; i < m_nf - 1; i++)
                {
                    // The difference to the last frequency is taken in wavelengths, shifted by
                    // half and reduced to [0,1). Example: err 1300, low 300, wl 1000 gives 1.5, so
                    // 0.5; a difference of -1100 gives -0.6, so 0.4.
                    double xErr = (double)(m_errs[i] - low) / m_wl[i] + 0.5;
                    m_ferrs[i] = xErr - Math.Floor(xErr);
                }
                m_fdp.AddPoint(m_ferrs);
            }
        }

        // Interface implementation
        public bool WantLine()
        {
            return true;
        }
        public bool CloseLine()
        {
            return true;
        }
        public void Close(int mnf) { }
        public void Abort(int mnf) { }
        public int[] GetResult()
        {
            int[] res = new int[m_nf];
            double maarea;
            // The half shift is undone and turned back into error units. Without a best area all
            // entries are 0, and the last frequency's entry is always 0.
            double[] mxa = m_fdp.GetBestArea(out maarea);
            if (mxa != null)
                for (int nf = 0; nf < m_nf - 1; nf++)
                    res[nf] = (int)((mxa[nf] - 0.5) * m_wl[nf]);
            return res;
        }

        public void SetFErr(int i, double err0, double err1)
        {

        }

        int m_nf;
        int[] m_wl;
        bool m_goodpoint;
        int m_nextfr;
        int[] m_errs;
        double[] m_ferrs;
        FindDensePoint m_fdp;
    }
}
