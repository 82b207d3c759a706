using System;

namespace norlania.lib.math
{
    public static class MyMath
    {
        private const double TwoPi = 2 * Math.PI;
        private const double Turn32 = 4294967296.0;

        /// <summary>
        /// x folded by period into [-period/2, period/2].
        /// </summary>
        public static double RFraction(double x, double period)
        {
            return x - period * Math.Round(x / period);
        }

        /// <summary>
        /// The value equal to x modulo period that lies nearest centre.
        /// </summary>
        public static double RFraction(double x, double centre, double period)
        {
            return centre + RFraction(x - centre, period);
        }

        /// <summary>
        /// Nearest integer; values beyond the int range wrap (through long) as 32-bit phases do.
        /// </summary>
        public static int IRound(double x)
        {
            return unchecked((int)(long)Math.Floor(x + 0.5));
        }

        public static int Round(double x)
        {
            return (int)Math.Floor(x + 0.5);
        }

        public static double sqr(double x)
        {
            return x * x;
        }

        public static double pyth(double a, double b)
        {
            return Math.Sqrt(a * a + b * b);
        }

        public static double pyth(double a, double b, double c)
        {
            return Math.Sqrt(a * a + b * b + c * c);
        }

        /// <summary>
        /// Distance r, azimuth az = atan2(-y, x) (as the deflectors' projection turns it) and elevation
        /// el above the x-y plane, in radians.
        /// </summary>
        public static void ToSphere(double x, double y, double z, out double r, out double az, out double el)
        {
            r = pyth(x, y, z);
            az = Math.Atan2(-y, x);
            el = Math.Atan2(z, pyth(x, y));
        }

        /// <summary>
        /// A monotone 15-bit float code of x > 0: 5-bit exponent (bias 15) and 10-bit mantissa,
        /// 1024 codes per octave; 0 for x &lt;= 0 or too small, 0x7FFF when too large.
        /// </summary>
        public static int FPack15bitX(double x)
        {
            if (!(x > 0))
                return 0;
            long bits = BitConverter.DoubleToInt64Bits(x);
            int e = (int)(bits >> 52) - 1023 + 15;
            if (e <= 0)
                return 0;
            if (e >= 32)
                return 0x7FFF;
            return (e << 10) | (int)((bits >> 42) & 0x3FF);
        }

        /// <summary>
        /// Cosine of a 32-bit phase (2^32 per turn).
        /// </summary>
        public static double Cos32(int ph)
        {
            return Math.Cos(ph * (TwoPi / Turn32));
        }

        public static double Sin32(int ph)
        {
            return Math.Sin(ph * (TwoPi / Turn32));
        }

        /// <summary>
        /// The angle of (c, s) in turns, within [-0.5, 0.5].
        /// </summary>
        public static double GetPhase(double s, double c)
        {
            return Math.Atan2(s, c) / TwoPi;
        }
    }
}
