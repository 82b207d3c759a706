/*
 * Converts scan header values given in degrees into scanner angle units. Resolutions come out as
 * units per point, and pan limits as rounded angles.
 */
namespace norlania.lib.math
{
    /// <summary>
    /// Scan header values: densities in points per degree, pan range and areas in degrees.
    /// </summary>
    public class ScanParams
    {
        public double HDens, VDens, LeftAngle, RightAngle;
        public SphericalArea[] Areas;

        public ScanParams(double hdens, double vdens, double left, double right, SphericalArea[] areas)
        {
            HDens = hdens; VDens = vdens; LeftAngle = left; RightAngle = right; Areas = areas;
        }

        public SphericalResolution GetHRes()
        {
            // Units per point is a turn's units divided by 360 and by the points per degree: 10
            // points per degree gives 268435456 / 3600 ≈ 74565.4.
            return new SphericalResolution(SphericalAngle.UnitsPerTurn / 360 / HDens);
        }

        public SphericalResolution GetVRes()
        {
            return new SphericalResolution(SphericalAngle.UnitsPerTurn / 360 / VDens);
        }

        public SphericalAngle GetAStart()
        {
            // Rounded to the nearest whole unit by SphericalAngle.FromDeg.
            return SphericalAngle.FromDeg(LeftAngle);
        }

        public SphericalAngle GetAEnd()
        {
            return SphericalAngle.FromDeg(RightAngle);
        }
    }
}
