using System.Globalization;

namespace melvania.processing.markers.search
{
    /// <summary>
    /// A cross marker found in a picture: pixel position, arm edges da, db in 1/128 half turn, the
    /// scores (val = combined score, cval = it with the centre weight; lower is better), the
    /// radius it was found at and the background level.
    /// </summary>
    public struct MarkerInPic
    {
        public int ix, iy, da, db, rad, alim;
        public double val, val1, val2, val3, val4, val5, cval;

        public double Dist2(ref MarkerInPic m)
        {
            double dx = ix - m.ix, dy = iy - m.iy;
            return dx * dx + dy * dy;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Marker ({0},{1}) r={2} arms {3}-{4} score {5:F3} [{6:F3} {7:F3} {8:F3} {9:F3} {10:F3}] c={11:F3} bg={12}",
                ix, iy, rad, da, db, val, val1, val2, val3, val4, val5, cval, alim);
        }
    }
}
