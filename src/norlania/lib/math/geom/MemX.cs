/*
 * Generic raster of NX by NY cells held in one array, row by row, each cell starting at its
 * default value.
 */
namespace norlania.lib.math.geom
{
    public class MemX<T> : MemBase
    {
        protected T[] m_data;

        public MemX(int nx, int ny) : base(nx, ny)
        {
            m_data = new T[nx * ny];
        }

        public T this[int x, int y]
        {
            // Cell (x, y) lives at index y * NX + x.
            get { return m_data[y * NX + x]; }
            set { m_data[y * NX + x] = value; }
        }
    }
}
