using System.Globalization;
using System.Linq;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// Layout of a spherical image: NKXQ x NKYQ pixels, a front half of NKXA columns from column 0,
    /// a back half of NKXB columns from column NKXC, NKX and NKY cells per turn, the angle of the
    /// first front column (x0), first back column (xq0) and first row (y0) in units of 2^28 per turn,
    /// and the direction of the columns (sign).
    /// </summary>
    public class ScanRectData
    {
        public int NKXQ, NKYQ, NKXA, NKXB, NKXC, NKX, NKY, x0, xq0, y0, sign = 1;

        public string SaveToString()
        {
            return string.Join(",", new[] { NKXQ, NKYQ, NKXA, NKXB, NKXC, NKX, NKY, x0, xq0, y0, sign }
                .Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
