/*
 * A grid of two independent axes; NX, NY, DX and DY read the counts and steps of its X and Y axes.
 */
namespace norlania.lib.math.geom
{
    public class GridRect
    {
        public GridAxis XGrid, YGrid;

        public GridRect(double x0, double dx, int nx, double y0, double dy, int ny)
        {
            XGrid = new GridAxis(x0, dx, nx);
            YGrid = new GridAxis(y0, dy, ny);
        }

        public int NX { get { return XGrid.N; } }
        public int NY { get { return YGrid.N; } }
        public double DX { get { return XGrid.DD; } }
        public double DY { get { return YGrid.DD; } }
    }
}
