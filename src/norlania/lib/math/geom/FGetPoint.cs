/*
 * Function type that turns an ax, ay pair and a distance into a VD3.
 */
namespace norlania.lib.math.geom
{
    public delegate VD3 FGetPoint(int ax, int ay, double dist);
}
