using norlania.lib.math.geom;

namespace melvania.lib.Interfaces
{
    /// <summary>
    /// Cartesian point p (um, Z up) to projection coordinates uv = (azimuth rad, elevation rad,
    /// range um) and back.
    /// </summary>
    public interface IProjPoint
    {
        void ToProj(ref VD3 p, ref VD3 uv);
        void FromProj(ref VD3 uv, ref VD3 p);
    }
}
