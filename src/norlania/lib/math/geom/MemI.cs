/*
 * Raster of NX by NY int cells, all starting at zero.
 */
namespace norlania.lib.math.geom
{
    public class MemI : MemX<int>
    {
        public MemI(int nx, int ny) : base(nx, ny)
        {
        }
    }
}
