using System;
using bs.CorrLib;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Fills beds A (amplitude) and D (distance) of a pad whose grid is in radians, x pan, y mirror.
    /// Row 1 takes the front face (mirror below 180 degrees), row 2 the back face, placed where the
    /// front face sees the same direction (pan + 180, 360 - mirror); qhor moves pan by 180 degrees.
    /// With fill, empty cells next to filled ones take their mean, since the grid is finer than the scan.
    /// </summary>
    public class MFCatchSphPic : MFProcessResolvedPoints
    {
        const double T = 268435456.0;
        RSPadM m_pad;
        int m_row;
        bool m_qhor;
        SphericalRayDeflector m_defl;
        MemS m_A;
        MemI m_D;
        bool m_fill;

        public MFCatchSphPic(RSPadM pad, int row, bool qhor, SphericalRayDeflector defl, object ext, bool fill)
        {
            m_pad = pad;
            m_row = row;
            m_qhor = qhor;
            m_defl = defl;
            m_A = pad.AddBedS("A");
            m_D = pad.AddBedI("D");
            m_fill = fill;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            GridRect g = m_pad.Grid;
            double xc = g.XGrid.IToD(0) + g.DX * (g.NX - 1) / 2;
            MFResolvedPoint[] p = pts.Points;
            for (int i = 0; i < pts.LPts; i++)
            {
                if (!p[i].PointSet())
                    continue;
                double v = MyMath.RFraction(p[i].AX, T / 2, T) * 2 * Math.PI / T;
                double pan = p[i].AY * 2 * Math.PI / T;
                if ((v < Math.PI) != (m_row == 1))
                    continue;
                if (m_row == 2)
                {
                    pan += Math.PI;
                    v = 2 * Math.PI - v;
                }
                if (m_qhor)
                    pan -= Math.PI;
                if (m_defl.PanInverted)
                    pan = -pan;
                pan = MyMath.RFraction(pan, xc, 2 * Math.PI);
                int x = MyMath.IRound((pan - g.XGrid.IToD(0)) / g.DX), y = MyMath.IRound((v - g.YGrid.IToD(0)) / g.DY);
                if (x < 0 || y < 0 || x >= g.NX || y >= g.NY)
                    continue;
                m_A[x, y] = (short)Math.Max(1, Math.Min(p[i].Amp >> 16, short.MaxValue));
                m_D[x, y] = p[i].Dist;
            }
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
            if (!m_fill)
                return;
            int nx = m_A.NX, ny = m_A.NY;
            MemS a0 = new MemS(nx, ny);
            for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                    a0[x, y] = m_A[x, y];
            for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                {
                    if (a0[x, y] != 0)
                        continue;
                    long sa = 0, sd = 0;
                    int n = 0;
                    for (int i = Math.Max(0, x - 1); i <= Math.Min(nx - 1, x + 1); i++)
                        for (int j = Math.Max(0, y - 1); j <= Math.Min(ny - 1, y + 1); j++)
                            if (a0[i, j] != 0)
                            {
                                sa += a0[i, j];
                                sd += m_D[i, j];
                                n++;
                            }
                    if (n > 0)
                    {
                        m_A[x, y] = (short)(sa / n);
                        m_D[x, y] = (int)(sd / n);
                    }
                }
        }
    }
}
