namespace norlania.lib.math.geom
{
    /// <summary>
    /// A raster of NX x NY cells, the common type of the beds of an RSPadM.
    /// </summary>
    public abstract class MemBase
    {
        public int NX, NY;

        protected MemBase(int nx, int ny)
        {
            NX = nx; NY = ny;
        }
    }
}
