/*
 * Formats and parses doubles with the invariant culture, so the decimal point is always "."
 * whatever the locale.
 */
using System.Globalization;

namespace norlania.lib.math
{
    public static class InvDouble
    {
        public static string toString(double v, string fmt)
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        public static double Parse(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
