using System;
using BsStructScanApi;
using melvania.processing.mflib.common;
using norlania.lib.math;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Hands on the usable points (flag 2) of one area that pass the filters, marked with flag 1;
    /// the other points are cleared. Distances in the filters are metres, amplitudes 16-bit.
    /// </summary>
    public class MFFiltering : MFProcessResolvedPoints
    {
        SphericalArea m_area;
        ProjectFiltersParameters m_filt;
        double m_hres, m_vres;
        MFProcessResolvedPoints[] m_proc = new MFProcessResolvedPoints[0];
        MFResolvedPtsLine m_line;

        public void SetParams(MFFiltersExt parm, RayInfoEx conf)
        {
            m_filt = parm == null ? null : parm.Filters;
        }

        public void SetAngles(SphericalArea area)
        {
            m_area = area;
        }

        public void SetSRes(double h, double v)
        {
            m_hres = h;
            m_vres = v;
        }

        public void AddProcessor(MFProcessResolvedPoints proc)
        {
            Array.Resize(ref m_proc, m_proc.Length + 1);
            m_proc[m_proc.Length - 1] = proc;
        }

        bool InArea(int ax, int ay)
        {
            const long T = 0x10000000;
            long v = ((ax % T) + T) % T;
            return (uint)(ay - m_area.Left.Units) <= (uint)(m_area.Right.Units - m_area.Left.Units)
                && v >= m_area.Bottom.Units && v <= m_area.Top.Units;
        }

        bool Pass(MFResolvedPoint[] p, int i, int n)
        {
            ProjectFiltersParameters f = m_filt;
            if (f == null)
                return true;
            double d = p[i].Dist / 1e6;
            int a = p[i].Amp >> 16;
            if ((f.UseMinDist && d < f.MinDist) || (f.UseMaxDist && d > f.MaxDist))
                return false;
            if ((f.UseMinAmp && a < f.MinAmp) || (f.UseMaxAmp && a > f.MaxAmp))
                return false;
            if (f.UseGapWidth)
            {
                // A point farther than GapWidth from both neighbours on the line hangs over a gap.
                double g = f.GapWidth * 1e6;
                bool l = i > 0 && p[i - 1].Dist > 0 && Math.Abs(p[i - 1].Dist - p[i].Dist) <= g;
                bool r = i < n - 1 && p[i + 1].Dist > 0 && Math.Abs(p[i + 1].Dist - p[i].Dist) <= g;
                if (!l && !r)
                    return false;
            }
            return true;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            if (IsComplete)
                return;
            int n = pts.LPts;
            if (m_line == null)
                m_line = new MFResolvedPtsLine(n, pts.X0, pts.DX);
            else
                m_line.Realloc(n, pts.X0, pts.DX);
            MFResolvedPoint[] src = pts.Points, dst = m_line.Points;
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                dst[i] = src[i];
                if ((src[i].Flag & 2) != 0 && src[i].Dist > 0 && InArea(src[i].AX, src[i].AY) && Pass(src, i, n))
                {
                    dst[i].Flag |= 1;
                    cnt++;
                }
                else
                    dst[i].Clear();
            }
            if (cnt == 0)
                return;
            foreach (MFProcessResolvedPoints p in m_proc)
                p.Process(m_line);
            if (IsArrayComplete(m_proc))
                EndProcess();
        }

        public override void Abort()
        {
            foreach (MFProcessResolvedPoints p in m_proc)
                p.Abort();
        }

        public override void DoClose()
        {
            foreach (MFProcessResolvedPoints p in m_proc)
                p.EndProcess();
        }
    }
}
