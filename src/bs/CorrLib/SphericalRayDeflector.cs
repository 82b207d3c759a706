using System;
using melvania.lib.Interfaces;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace bs.CorrLib
{
    /// <summary>
    /// Ideal spherical scanner: ax is the mirror angle (0 nadir, 180 zenith), ay the pan. The front
    /// face (mirror below 180 degrees) looks at azimuth pan, elevation mirror - 90; the back face at
    /// azimuth pan + 180, elevation 270 - mirror. PanInverted negates the pan. The azimuth turns from
    /// x away from y, so (y, -x, 0) is the way of growing azimuth (MFNormalCloud's "left").
    /// </summary>
    public class SphericalRayDeflector : IRayDeflector
    {
        const double UPT = SphericalAngle.UnitsPerTurn;
        public bool PanInverted;

        public VD3 GetPointByFS(int ax, int ay, double dist)
        {
            double v = ((uint)ax % (uint)UPT) * 2 * Math.PI / UPT;
            double az = (PanInverted ? -ay : ay) * 2 * Math.PI / UPT;
            double el = v - Math.PI / 2;
            if (v > Math.PI)
            {
                az += Math.PI;
                el = 3 * Math.PI / 2 - v;
            }
            VD3 uv = new VD3(az, el, dist), p = new VD3();
            FromProj(ref uv, ref p);
            return p;
        }

        public bool BackCalc(bool face, double az, double el, double r, out double ay, out double ax, out double range)
        {
            range = r;
            if (!face) az -= Math.PI;
            double v = face ? el + Math.PI / 2 : 3 * Math.PI / 2 - el;
            ay = (PanInverted ? -az : az) * UPT / (2 * Math.PI);
            ax = v * UPT / (2 * Math.PI);
            return face ? v < Math.PI : v > Math.PI;
        }

        public double HAspect()
        {
            return 1;
        }

        public double VAspect()
        {
            return 1;
        }

        public void ToProj(ref VD3 p, ref VD3 uv)
        {
            double h = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            uv = new VD3(Math.Atan2(-p.Y, p.X), Math.Atan2(p.Z, h), Math.Sqrt(h * h + p.Z * p.Z));
        }

        public void FromProj(ref VD3 uv, ref VD3 p)
        {
            double c = Math.Cos(uv.Y) * uv.Z;
            p = new VD3(c * Math.Cos(uv.X), -c * Math.Sin(uv.X), uv.Z * Math.Sin(uv.Y));
        }
    }
}
