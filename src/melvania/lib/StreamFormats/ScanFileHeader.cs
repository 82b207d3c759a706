/*
 * Pan angle units per degree: units of a full turn divided by 360.
 */
using norlania.lib.math;

namespace melvania.lib.StreamFormats
{
    public static class ScanFileHeader
    {
        public const double PanUnitsPerDegree = SphericalAngle.UnitsPerTurn / 360;
    }
}
