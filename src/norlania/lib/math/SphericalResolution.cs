/*
 * Expresses an angular step as scanner units per point, and also gives it in radians or as points
 * per degree.
 */
using System;

namespace norlania.lib.math
{
    public class SphericalResolution
    {
        public double UnitsPerPoint;

        public SphericalResolution(double unitsPerPoint)
        {
            UnitsPerPoint = unitsPerPoint;
        }

        public double RadiansPerPoint
        {
            get { return UnitsPerPoint * 2 * Math.PI / SphericalAngle.UnitsPerTurn; }
        }

        /// <summary>
        /// Points per degree.
        /// </summary>
        public double PPD
        {
            // Reverses the conversion in ScanParams: 74565.4 units per point gives about 10 points
            // per degree.
            get { return SphericalAngle.UnitsPerTurn / 360 / UnitsPerPoint; }
        }
    }
}
