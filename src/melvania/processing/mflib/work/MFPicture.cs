/*
 * Collects every set point of a subscene, with one MFPicture fed by an MFCombinePoints in each
 * area's chain. On close it rasterises the points into an RSPadM with an amplitude bed and, when
 * SaveDistance or SphericalCS is set, a distance bed. Process stores each point's x, y, amplitude,
 * distance and face in parallel lists. DoClose finds the bounds, picks the cell size within
 * MaxNPoints, places the points and stores an RSPadCS in the pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using melvania.lib.Interfaces;
using melvania.processing.mflib.common;
using melvania.processing.mflib.project;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Builds the amplitude (A) and distance (D) picture of a subscene. SphericalCS: a grid in
    /// radians, x azimuth, y vertical angle from the nadir. Otherwise the scan layout in angle units:
    /// x pan, y mirror, the front face left and the back face (mirror 360 - v) right of a 16-column gap.
    /// </summary>
    public class MFPicture : MFCollectResolvedPoints
    {
        /// <summary>
        /// Empty columns between the front and back halves of the scan layout.
        /// </summary>
        const int GAP = 16;
        /// <summary>
        /// Angle units per full turn (2^28). T/2 divides the front face from the back face, and
        /// T/360 is one degree.
        /// </summary>
        const double T = 268435456.0;
        MFBuildPicturePack m_pack;
        IRayDeflector m_defl;
        List<double> m_x = new List<double>(), m_y = new List<double>();
        List<int> m_a = new List<int>(), m_d = new List<int>();
        List<bool> m_back = new List<bool>();

        MFPicture(MFBuildPicturePack pack, IRayDeflector defl)
        {
            m_pack = pack;
            m_defl = defl;
        }

        public static void AddChain(ArrayList heads, MFSubscene sub, MFBuildPicturePack pack)
        {
            MFPicture pic = new MFPicture(pack, sub.Scan.Conf.Deflector);
            for (int i = 0; i < sub.NAreas; i++)
                sub.AddChain(i, new MFCombinePoints(pic), heads);
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            MFResolvedPoint[] p = pts.Points;
            for (int i = 0; i < pts.LPts; i++)
            {
                if (!p[i].PointSet())
                    continue;
                int d = m_pack.DFunc == null ? p[i].Dist : m_pack.DFunc(p[i].AX, p[i].AY, p[i].Dist);
                // The mirror angle is wrapped around T/2, so v >= T/2 marks the back face. The
                // scan layout folds it to T - v.
                double v = MyMath.RFraction(p[i].AX, T / 2, T);
                if (m_pack.SphericalCS)
                {
                    VD3 pt = m_defl.GetPointByFS(p[i].AX, p[i].AY, p[i].Dist), uv = new VD3();
                    m_defl.ToProj(ref pt, ref uv);
                    m_x.Add(uv.X);
                    m_y.Add(uv.Y + Math.PI / 2);
                }
                else
                {
                    m_x.Add(p[i].AY);
                    m_y.Add(v < T / 2 ? v : T - v);
                }
                m_back.Add(v >= T / 2);
                // Keeps the upper 16 bits of the amplitude, capped so that the later cast to short
                // cannot wrap.
                m_a.Add(Math.Min(p[i].Amp >> 16, short.MaxValue));
                m_d.Add(d);
            }
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
            int n = m_x.Count;
            // With no points every bound stays 0, and the grid is one row of empty cells.
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            if (n > 0)
            {
                // Azimuths are taken around the first one, so an area across +-180 stays whole;
                // the pans of the scan layout run on without a wrap.
                if (m_pack.SphericalCS)
                    for (int i = 0; i < n; i++)
                        m_x[i] = MyMath.RFraction(m_x[i], m_x[0], 2 * Math.PI);
                x0 = x1 = m_x[0];
                y0 = y1 = m_y[0];
                for (int i = 0; i < n; i++)
                {
                    x0 = Math.Min(x0, m_x[i]); x1 = Math.Max(x1, m_x[i]);
                    y0 = Math.Min(y0, m_y[i]); y1 = Math.Max(y1, m_y[i]);
                }
            }
            // The cell size is one degree divided by PPD, in radians for SphericalCS and in angle
            // units otherwise.
            double step = m_pack.SphericalCS ? Math.PI / 180 / m_pack.PPD : T / 360 / m_pack.PPD;
            int halves = m_pack.SphericalCS ? 1 : 2;
            double cells = halves * ((x1 - x0) / step + 1) * ((y1 - y0) / step + 1);
            if (cells > m_pack.MaxNPoints)
                step *= Math.Sqrt(cells / m_pack.MaxNPoints);
            int nx = MyMath.IRound((x1 - x0) / step) + 1, ny = MyMath.IRound((y1 - y0) / step) + 1;
            // The scan layout holds two faces of nx columns with GAP between them. Back points are
            // shifted past both below.
            int nxi = m_pack.SphericalCS ? nx : 2 * nx + GAP;
            RSPadM rsp = new RSPadM(new GridRect(x0, step, nxi, y0, step, ny));
            MemS A = rsp.AddBedS("A");
            MemI D = (m_pack.SaveDistance || m_pack.SphericalCS) ? rsp.AddBedI("D") : null;
            for (int i = 0; i < n; i++)
            {
                int x = MyMath.IRound((m_x[i] - x0) / step), y = MyMath.IRound((m_y[i] - y0) / step);
                if (!m_pack.SphericalCS && m_back[i])
                    x += nx + GAP;
                // Points that round to the same cell overwrite each other, so the last one
                // processed stays.
                A[x, y] = (short)m_a[i];
                if (D != null)
                    D[x, y] = m_d[i];
            }
            ScanRect cs = null;
            if (!m_pack.SphericalCS)
            {
                cs = new ScanRect();
                // The pan sign for ScanRect is -1 only for a SphericalRayDeflector with
                // PanInverted set.
                int sign = (m_defl is bs.CorrLib.SphericalRayDeflector && ((bs.CorrLib.SphericalRayDeflector)m_defl).PanInverted) ? -1 : 1;
                ScanRect.SetIntParams(cs.ScanRectData, nxi, ny, nx, nx, nx + GAP, MyMath.IRound(T / step), MyMath.IRound(T / step),
                    MyMath.IRound(x0), MyMath.IRound(x0), MyMath.IRound(y0), sign);
            }
            // The result goes back through the pack, with the deflector's GetPointByFS as its
            // point function.
            m_pack.Result = new RSPadCS(rsp, cs, new FGetPoint(m_defl.GetPointByFS));
        }
    }
}
