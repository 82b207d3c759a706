/*
 * Grids the points of one BTX area. For each cell of an NX x NY grid, Process keeps the point
 * whose pan and mirror angles lie nearest the cell centre, stored as the deflector's XYZ plus its
 * amplitude. DoClose reports to the owning SaveBTXv2, which calls Write for every part once the
 * last part has closed.
 */
using System.IO;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// One area of a BTX file: an NX x NY grid (pan x mirror) holding the point nearest each cell
    /// centre.
    /// </summary>
    public class MF_BTXPartV2 : MFProcessResolvedPoints
    {
        const double T = 268435456.0;
        SaveBTXv2 m_file;
        int m_pl, m_nx, m_mb, m_ny;
        double m_dx, m_dy;
        VD3[] m_pt;
        int[] m_amp;
        double[] m_err;

        internal MF_BTXPartV2(SaveBTXv2 file, int PL, int NX, double dX, int MB, int NY, double dY)
        {
            m_file = file;
            m_pl = PL; m_nx = NX; m_dx = dX; m_mb = MB; m_ny = NY; m_dy = dY;
            m_pt = new VD3[NX * NY];
            m_amp = new int[NX * NY];
            m_err = new double[NX * NY];
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            MFResolvedPoint[] p = pts.Points;
            for (int i = 0; i < pts.LPts; i++)
            {
                if (!p[i].PointSet())
                    continue;
                // The uint cast takes the pan offset modulo 2^32. A pan below PL therefore becomes
                // huge and fails the range check instead of rounding to column 0.
                double fx = (uint)(p[i].AY - m_pl) / m_dx, fy = (MyMath.RFraction(p[i].AX, T / 2, T) - m_mb) / m_dy;
                int x = MyMath.IRound(fx), y = MyMath.IRound(fy);
                if (x < 0 || y < 0 || x >= m_nx || y >= m_ny)
                    continue;
                int k = y * m_nx + x;
                // Squared distance from the cell centre, in cells. Example: fx 3.4 and fy 1.8 give
                // cell (3, 2) and e of about 0.2.
                double e = MyMath.sqr(fx - x) + MyMath.sqr(fy - y) + 1e-9;
                // Amplitude 0 marks an empty cell. Only a strictly nearer point replaces the one
                // kept.
                if (m_amp[k] != 0 && e >= m_err[k])
                    continue;
                m_err[k] = e;
                m_pt[k] = m_file.m_conf.Deflector.GetPointByFS(p[i].AX, p[i].AY, p[i].Dist);
                // An amplitude of 0 is stored as 1, so a filled cell never reads as empty.
                m_amp[k] = p[i].Amp == 0 ? 1 : p[i].Amp;
            }
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
            // SaveBTXv2 writes the whole file only when its count of open parts reaches zero, so
            // every part has to close.
            m_file.PartDone();
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(MyMath.IRound(m_pl / m_dx));
            w.Write(MyMath.IRound(m_mb / m_dy));
            w.Write(m_nx);
            w.Write(m_ny);
            // Cells are written column by column although they are stored row by row. Coordinates
            // are divided by 1000, and an empty cell writes zeros.
            for (int x = 0; x < m_nx; x++)
                for (int y = 0; y < m_ny; y++)
                {
                    int k = y * m_nx + x;
                    w.Write((float)(m_pt[k].X / 1000));
                    w.Write((float)(m_pt[k].Y / 1000));
                    w.Write((float)(m_pt[k].Z / 1000));
                    w.Write(m_amp[k]);
                }
        }
    }
}
