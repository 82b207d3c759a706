/*
 * Converts between degrees and scanner angles counted in 2^28 units per turn.
 */
using System;

namespace norlania.lib.math
{
    /// <summary>
    /// An angle in scanner units, 2^28 per turn.
    /// </summary>
    public struct SphericalAngle
    {
        public const double UnitsPerTurn = 268435456.0;
        public int Units;

        public SphericalAngle(int units)
        {
            Units = units;
        }

        public static SphericalAngle FromDeg(double deg)
        {
            // Rounds to the nearest whole unit: 90 degrees gives 67108864, and 0.001 degrees gives
            // 745.65, rounded to 746.
            return new SphericalAngle((int)Math.Round(deg * UnitsPerTurn / 360));
        }

        public double Deg
        {
            get { return Units * 360.0 / UnitsPerTurn; }
        }

        public static double DegToRadians(double deg)
        {
            return deg * Math.PI / 180;
        }
    }
}
