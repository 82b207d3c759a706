using norlania.lib.math.geom;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// Gives the value stored in bed D for a point at the scan angles ax, ay and distance dist.
    /// </summary>
    public delegate int MFGetPointFunc(int ax, int ay, int dist);

    /// <summary>
    /// Picture export: PPD pixels per degree, on a radian grid (SphericalCS) or in the scan layout;
    /// bed A amplitudes, bed D distances (or DFunc) when SaveDistance.
    /// </summary>
    public class MFBuildPicturePack : IMFParamsPack
    {
        public bool SphericalCS;
        public bool SaveDistance;
        public int MaxNPoints = int.MaxValue;
        public double PPD;
        public RSPadCS Result;
        public MFGetPointFunc DFunc;
    }
}
