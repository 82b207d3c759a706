using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// The marker looked for in one area: name, type, expected radius R (um).
    /// </summary>
    public class MFMarkerInfo
    {
        public string Name;
        public MarkerType Type;
        public SphericalArea Area;
        public double R;
        public bool ExactRad;
        public MFMarkersOptions Opt;

        public MFMarkerInfo(string name, MarkerType type, SphericalArea area, double p1, bool exactRad, MFMarkersOptions opt)
        {
            Name = name; Type = type; Area = area; R = p1; ExactRad = exactRad; Opt = opt;
        }
    }
}
