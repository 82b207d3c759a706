namespace melvania.processing.mflib.common
{
    /// <summary>
    /// Marker search limits: radii in um, quality limits of circular and spherical markers.
    /// </summary>
    public class MFMarkersOptions
    {
        public double RMin = 10000, RMax = 150000;
        public double CircQLim = 0.66, SphQLim = 0.05;
        public bool UseCenter;
    }
}
