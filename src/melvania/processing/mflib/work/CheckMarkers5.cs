using System;
using System.Collections.Generic;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;
using melvania.processing.mflib.readc3d;
using melvania.lib.Interfaces;

namespace melvania.processing.mflib.work
{
    // second version of processor (clean steps before find best markers)
    // uses "named markers" (where name == number, which is saved in M1 structure)
    public class CheckMarkers5
    {
        IRayDeflector corr;
        MFResolvedPoint[][] arr;
        int NX, NY;                 // arr.dim == (NY, NX)
        double HRes;                // bd.PPD    [deg/unit]
        double VRes;                // bd.vres    [deg/unit]
        double RMin, RMax;
        double QLim;
        bool UseCenter;

        internal CheckMarkers5(
            List<MFResolvedPoint[]> a,
            int _nline, int _npts,
            IRayDeflector _corr,
            double _hres, double _vres,
            MFMarkerInfo _info)
        {
            // NX takes the line count and NY the points per line.
            NX = _nline; NY = _npts;
            arr = a.ToArray();

            corr = _corr;
            double target = _info.R;
            // A nonzero target radius is used as it is when exact, else widened to 0.7 to 1.5
            // times.
            if (target == 0)
            {
                RMin = _info.Opt.RMin;
                RMax = _info.Opt.RMax;
            }
            else
            {
                if (_info.ExactRad)
                {
                    RMin = RMax = target;
                }
                else
                {
                    RMin = target * 0.7;
                    RMax = target * 1.5;
                }
            }
            UseCenter = _info.Opt.UseCenter;
            QLim = _info.Opt.SphQLim;
            HRes = _hres;
            VRes = _vres;
        }

        /// <summary>
        /// Back-projects the marker through both deflector sides and keeps the solution whose
        /// rounded position lies nearest to (ap0, am0). When neither side is valid, PointSph is
        /// left unchanged.
        /// </summary>
        void RestoreCenter(MarkerAA mrk, int ap0, int am0)
        {
            double rho, phi, theta;
            MyMath.ToSphere(mrk.Point3D.X, mrk.Point3D.Y, mrk.Point3D.Z,
                out rho, out phi, out theta);
            double rho1, phi1, theta1;
            bool good1 = corr.BackCalc(true, phi, theta, rho, out rho1, out phi1, out theta1);
            double rho2, phi2, theta2;
            bool good2 = corr.BackCalc(false, phi, theta, rho, out rho2, out phi2, out theta2);
            // The raw result is folded by RFraction, with one full turn as the period, near ap0.
            if (good1) rho1 = MyMath.RFraction(rho1, ap0, SphericalAngle.UnitsPerTurn);
            if (good2) rho2 = MyMath.RFraction(rho2, ap0, SphericalAngle.UnitsPerTurn);
            if (!good1 && !good2)
            {
                return;
            }
            else
            {
                double d1 = good1 ? MyMath.sqr(ap0 - MyMath.IRound(rho1)) + MyMath.sqr(am0 - MyMath.IRound(phi1)) : Double.MaxValue;
                double d2 = good2 ? MyMath.sqr(ap0 - MyMath.IRound(rho2)) + MyMath.sqr(am0 - MyMath.IRound(phi2)) : Double.MaxValue;
                if (d1 < d2)
                {
                    mrk.PointSph = new VD3(rho1, phi1, theta1);
                }
                else
                {
                    mrk.PointSph = new VD3(rho2, phi2, theta2);
                }
            }
        }
    }
}
