/*
 * Gathers 3D points in um from the resolved lines of every feeding area, turning each through the
 * deflector. GetResult then solves a least-squares system for a plane or a sphere and wraps the
 * unknowns in MFBestFitResult. Abort and DoClose leave the collected points untouched, so they
 * stay available to GetResult.
 */
using System;
using System.Collections.Generic;
using melvania.lib.Interfaces;
using melvania.processing.mflib.common;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    public enum MFBestFitMode
    {
        Plane,
        Sphere
    }

    /// <summary>
    /// Fits a plane or a sphere to the points of all areas (least squares, um). npl is the number
    /// of points per line that are used at most.
    /// </summary>
    public class MFBestFit : MFCollectResolvedPoints
    {
        MFBestFitMode m_mode;
        IRayDeflector m_defl;
        double m_npl;
        List<VD3> m_pts = new List<VD3>();

        public MFBestFit(MFBestFitMode mode, RayInfoEx conf, double npl)
        {
            m_mode = mode;
            m_defl = conf.Deflector;
            m_npl = npl;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            // Thins a line to about m_npl points: e.g. 1000 points with npl 100 gives step 10; npl
            // below 1 counts as 1.
            int step = Math.Max(1, (int)(pts.LPts / Math.Max(1, m_npl)));
            for (int i = 0; i < pts.LPts; i += step)
                if (pts.Points[i].PointSet())
                    m_pts.Add(m_defl.GetPointByFS(pts.Points[i].AX, pts.Points[i].AY, pts.Points[i].Dist));
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
        }

        public MFBestFitResult GetResult()
        {
            int n = m_mode == MFBestFitMode.Plane ? 3 : 4;
            double[] r = new double[n + 1], x = new double[n];
            SQMatr sq = new SQMatr(n);
            foreach (VD3 p in m_pts)
            {
                if (m_mode == MFBestFitMode.Plane)
                {
                    // A plane row models a*x + b*y + c*z = 1, with r[3] as the right-hand side.
                    r[0] = p.X; r[1] = p.Y; r[2] = p.Z; r[3] = 1;
                }
                else
                {
                    // A sphere row models 2p·c + k = |p|^2, with k = R^2 - |c|^2, which
                    // MFBestFitResult turns back into the radius.
                    r[0] = 2 * p.X; r[1] = 2 * p.Y; r[2] = 2 * p.Z; r[3] = 1; r[4] = p.X * p.X + p.Y * p.Y + p.Z * p.Z;
                }
                sq.AddLine(r, 1);
            }
            sq.GetBest(x);
            return new MFBestFitResult(m_mode, m_defl, x, m_pts);
        }
    }
}
