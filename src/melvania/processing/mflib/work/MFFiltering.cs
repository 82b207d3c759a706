using System;
using System.Collections.Generic;
using BsStructScanApi;
using melvania.lib.Interfaces;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Hands on the usable points (flag 2) of one area that pass the filters, marked with flag 1;
    /// the other points are cleared. Distances in the filters are metres, amplitudes 16-bit; the
    /// incidence angle is the least angle in degrees between the beam and the surface that the
    /// point's neighbours span (on its line, and in its row on the line before); the minimum area
    /// size is the least number of points in a patch of kept points that touch on the scan grid
    /// (a row per vertical step). With an area size a line waits until each patch on it has
    /// grown to that size or ended.
    /// </summary>
    public class MFFiltering : MFProcessResolvedPoints
    {
        const long T = 0x10000000;
        SphericalArea m_area;
        ProjectFiltersParameters m_filt;
        IRayDeflector m_defl;
        double m_hres, m_vres;
        MFProcessResolvedPoints[] m_proc = new MFProcessResolvedPoints[0];
        VD3[] m_pt, m_prev;
        int[] m_rows;
        List<int> m_root = new List<int> { 0 }, m_size = new List<int> { 0 };
        HashSet<int> m_open = new HashSet<int>();
        Queue<KeyValuePair<MFResolvedPtsLine, int[]>> m_wait = new Queue<KeyValuePair<MFResolvedPtsLine, int[]>>();

        public void SetParams(MFFiltersExt parm, RayInfoEx conf)
        {
            m_filt = parm == null ? null : parm.Filters;
            m_defl = conf == null ? null : conf.Deflector;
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
            long v = ((ax % T) + T) % T;
            return (uint)(ay - m_area.Left.Units) <= (uint)(m_area.Right.Units - m_area.Left.Units)
                && v >= m_area.Bottom.Units && v <= m_area.Top.Units;
        }

        int Row(int ax)
        {
            return (int)Math.Round((((ax % T) + T) % T - m_area.Bottom.Units) / m_vres);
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
            return !f.UseIncAngle || SurfaceAngle(i, n, Row(p[i].AX)) >= f.IncidenceAngle;
        }

        VD3 Near(int i, int n, VD3 q)
        {
            return i >= 0 && i < n && m_pt[i].Length() > 0 ? m_pt[i] : q;
        }

        /// <summary>
        /// The angle between the lines a and b, 0 to 90 degrees.
        /// </summary>
        static double Angle(VD3 a, VD3 b)
        {
            return Math.Acos(Math.Min(1, Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z) / a.Length() / b.Length())) * 180 / Math.PI;
        }

        /// <summary>
        /// The angle between the beam to point i in row y and the surface; 90 without neighbours.
        /// </summary>
        double SurfaceAngle(int i, int n, int y)
        {
            VD3 q = m_pt[i], a = Near(i + 1, n, q) - Near(i - 1, n, q);
            VD3 b = y >= 0 && y < m_prev.Length && m_prev[y].Length() > 0 ? q - m_prev[y] : new VD3();
            VD3 nrm = new VD3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            if (nrm.Length() > 0)
                return 90 - Angle(q, nrm);
            VD3 t = a.Length() > 0 ? a : b;
            return t.Length() > 0 ? Angle(q, t) : 90;
        }

        int Find(int l)
        {
            while (m_root[l] != l)
                l = m_root[l] = m_root[m_root[l]];
            return l;
        }

        /// <summary>
        /// Gives each kept point of the line its patch (0 for none), joining it to the kept point
        /// before it on the line and to those of the line before in its row and the rows beside.
        /// </summary>
        int[] Label(MFResolvedPoint[] p, int n)
        {
            int[] lab = new int[n], rows = new int[m_rows.Length];
            for (int i = 0; i < n; i++)
            {
                if ((p[i].Flag & 1) == 0)
                    continue;
                int y = Row(p[i].AX), l = i > 0 ? lab[i - 1] : 0;
                for (int k = Math.Max(y - 1, 0); k <= y + 1 && k < rows.Length; k++)
                {
                    int r = m_rows[k] == 0 ? 0 : Find(m_rows[k]);
                    if (r == 0 || r == l)
                        continue;
                    if (l == 0)
                        l = r;
                    else
                    {
                        m_root[r] = l;
                        m_size[l] += m_size[r];
                    }
                }
                if (l == 0)
                {
                    l = m_root.Count;
                    m_root.Add(l);
                    m_size.Add(0);
                }
                m_size[l]++;
                lab[i] = rows[y] = l;
            }
            m_rows = rows;
            m_open.Clear();
            foreach (int l in lab)
                if (l > 0)
                    m_open.Add(Find(l));
            return lab;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            if (IsComplete)
                return;
            int n = pts.LPts;
            MFResolvedPtsLine line = new MFResolvedPtsLine(n, pts.X0, pts.DX);
            MFResolvedPoint[] src = pts.Points, dst = line.Points;
            bool inc = m_filt != null && m_filt.UseIncAngle, size = m_filt != null && m_filt.UseMinAreaSize;
            if ((inc || size) && m_prev == null)
            {
                m_prev = new VD3[(int)Math.Round((m_area.Top.Units - m_area.Bottom.Units) / m_vres) + 1];
                m_rows = new int[m_prev.Length];
            }
            m_pt = new VD3[inc ? n : 0];
            for (int i = 0; i < m_pt.Length; i++)
                if ((src[i].Flag & 2) != 0 && src[i].Dist > 0)
                    m_pt[i] = m_defl.GetPointByFS(src[i].AX, src[i].AY, src[i].Dist);
            for (int i = 0; i < n; i++)
            {
                dst[i] = src[i];
                if ((src[i].Flag & 2) != 0 && src[i].Dist > 0 && InArea(src[i].AX, src[i].AY) && Pass(src, i, n))
                    dst[i].Flag |= 1;
                else
                    dst[i].Clear();
            }
            if (inc)
            {
                m_prev = new VD3[m_prev.Length];
                for (int i = 0; i < n; i++)
                {
                    int y = Row(src[i].AX);
                    if (m_pt[i].Length() > 0 && y >= 0 && y < m_prev.Length)
                        m_prev[y] = m_pt[i];
                }
            }
            m_wait.Enqueue(new KeyValuePair<MFResolvedPtsLine, int[]>(line, size ? Label(dst, n) : null));
            Flush(false);
        }

        /// <summary>
        /// Hands on the waiting lines, first to last, while no patch on them is both small and
        /// still open (all: the scan has ended); points of small patches are cleared.
        /// </summary>
        void Flush(bool all)
        {
            double min = m_filt != null && m_filt.UseMinAreaSize ? m_filt.MinAreaSize : 0;
            while (m_wait.Count > 0)
            {
                int[] lab = m_wait.Peek().Value;
                if (!all && lab != null && Array.Exists(lab, l => l > 0 && m_size[Find(l)] < min && m_open.Contains(Find(l))))
                    return;
                MFResolvedPtsLine line = m_wait.Dequeue().Key;
                int cnt = 0;
                for (int i = 0; i < line.LPts; i++)
                    if (lab != null && lab[i] > 0 && m_size[Find(lab[i])] < min)
                        line.Points[i].Clear();
                    else if ((line.Points[i].Flag & 1) != 0)
                        cnt++;
                if (cnt == 0)
                    continue;
                foreach (MFProcessResolvedPoints p in m_proc)
                    p.Process(line);
                if (IsArrayComplete(m_proc))
                {
                    m_wait.Clear();
                    EndProcess();
                }
            }
        }

        public override void Abort()
        {
            m_wait.Clear();
            foreach (MFProcessResolvedPoints p in m_proc)
                p.Abort();
        }

        public override void DoClose()
        {
            Flush(true);
            foreach (MFProcessResolvedPoints p in m_proc)
                p.EndProcess();
        }
    }
}
