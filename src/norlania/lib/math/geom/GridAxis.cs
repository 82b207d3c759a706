/*
 * Evenly spaced axis of N positions, starting at D0 with step DD.
 */
namespace norlania.lib.math.geom
{
    public class GridAxis
    {
        public double D0, DD;
        public int N;

        public GridAxis(double d0, double dd, int n)
        {
            D0 = d0; DD = dd; N = n;
        }

        public double IToD(int i)
        {
            // D0 2, DD 0.5 and i 4 give 4; i is not checked against N.
            return D0 + i * DD;
        }
    }
}
