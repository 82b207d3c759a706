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

        public MFCatchSphPic(RSPadM pad, int row, bool qhor, SphericalRayDeflector defl, object ext, bool saveDist)
        {
            m_pad = pad;
            m_row = row;
            m_qhor = qhor;
            m_defl = defl;
            m_A = pad.AddBedS("A");
            m_D = pad.AddBedI("D");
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
        }
    }
}
