using norlania.lib.math.geom;

namespace melvania.lib.Interfaces
{
    /// <summary>
    /// Scan angles (2^28 units per turn: ax along the line, ay across) and distance to a point,
    /// and back. BackCalc gives (ay, ax, range) for one face from azimuth, elevation (radians) and
    /// range; false when that face cannot see the direction.
    /// </summary>
    public interface IRayDeflector : IProjPoint
    {
        VD3 GetPointByFS(int ax, int ay, double dist);
        bool BackCalc(bool face, double az, double el, double r, out double ay, out double ax, out double range);
        double HAspect();
        double VAspect();
    }
}
