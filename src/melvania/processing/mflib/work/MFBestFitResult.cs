/*
 * Turns the solved unknowns into a plane normal, or into a sphere centre and radius. It then
 * measures the RMS of the signed distances of the fitted points. GetPointDist maps scan
 * coordinates to a 3D point through the same deflector and rounds the distance to whole um.
 */
using System;
using System.Collections.Generic;
using melvania.lib.Gen;
using melvania.lib.Interfaces;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// A fitted plane (n.p = 1) or sphere (centre, radius); GetPointDist gives a point's signed
    /// distance from it in um.
    /// </summary>
    public class MFBestFitResult
    {
        MFBestFitMode m_mode;
        IRayDeflector m_defl;
        public VD3 Normal, Centre;
        public double Radius, RMS;
        public int NPoints;

        internal MFBestFitResult(MFBestFitMode mode, IRayDeflector defl, double[] x, List<VD3> pts)
        {
            m_mode = mode;
            m_defl = defl;
            if (mode == MFBestFitMode.Plane)
                Normal = new VD3(x[0], x[1], x[2]);
            else
            {
                Centre = new VD3(x[0], x[1], x[2]);
                // From k = R^2 - |c|^2: e.g. centre (3,4,0) with k = 0 gives radius 5; a negative
                // sum is clamped to 0.
                Radius = Math.Sqrt(Math.Max(0, x[3] + Centre.X * Centre.X + Centre.Y * Centre.Y + Centre.Z * Centre.Z));
            }
            NPoints = pts.Count;
            double s = 0;
            foreach (VD3 p in pts)
                s += MyMath.sqr(Dist(p));
            // With no points the RMS is 0 rather than a division by zero.
            RMS = NPoints == 0 ? 0 : Math.Sqrt(s / NPoints);
        }

        double Dist(VD3 p)
        {
            if (m_mode == MFBestFitMode.Sphere)
                return p.Dist(Centre) - Radius;
            double l = Normal.Length();
            // Plane distance is (n·p - 1)/|n|, positive on the side away from the origin; a zero
            // normal gives 0.
            return l == 0 ? 0 : (p.X * Normal.X + p.Y * Normal.Y + p.Z * Normal.Z - 1) / l;
        }

        public int GetPointDist(int ax, int ay, int dist)
        {
            return MyMath.IRound(Dist(m_defl.GetPointByFS(ax, ay, dist)));
        }

        public void Print()
        {
            LogWin.Default.Log.WriteLine("BestFit {0}: points={1}, rms={2:F1} um, normal=({3}), centre=({4}), radius={5:F1}",
                m_mode, NPoints, RMS, Normal, Centre, Radius);
        }
    }
}
