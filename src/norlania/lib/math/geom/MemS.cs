/*
 * Raster of NX by NY short cells, all starting at zero.
 */
namespace norlania.lib.math.geom
{
    public class MemS : MemX<short>
    {
        public MemS(int nx, int ny) : base(nx, ny)
        {
        }
    }
}
