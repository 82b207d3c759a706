/*
 * Raster of NX by NY float cells, all starting at zero.
 */
namespace norlania.lib.math.geom
{
    public class MemF : MemX<float>
    {
        public MemF(int nx, int ny) : base(nx, ny)
        {
        }
    }
}
