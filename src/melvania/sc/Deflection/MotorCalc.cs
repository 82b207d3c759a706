using System;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Angle and motion profile arithmetic: angles in degrees, speeds in rps, accelerations in rps².
    /// </summary>
    public static class MotorCalc
    {
        public static double Norm360(double a)
        {
            a %= 360;
            if (a < 0) a += 360;
            return a >= 360 ? 0 : a;
        }

        /// <summary>
        /// a - b wrapped to [-180, 180): moving by it from b reaches a the short way.
        /// </summary>
        public static double ShortAnglePath(double a, double b)
        {
            return Norm360(a - b + 180) - 180;
        }

        /// <summary>
        /// A non-positive acceleration becomes the one that reaches the speed at half the travel.
        /// </summary>
        public static double LimitAcceleration(double speed, double acc, double pos)
        {
            if (acc > 0) return acc;
            speed = Math.Abs(speed);
            return pos != 0 && speed > 0 ? speed * speed * 360 / Math.Abs(pos) : 1;
        }

        public static double MovementTime(double rposDeg, double speedRps, double accRps2)
        {
            double d = Math.Abs(rposDeg) / 360, v = Math.Abs(speedRps);
            if (d == 0 || v == 0 || accRps2 <= 0) return 0;
            if (d >= v * v / accRps2) return d / v + v / accRps2;
            return 2 * Math.Sqrt(d / accRps2);
        }

        /// <summary>
        /// Where the stop ramp at dec must begin so that a move by rpos from cpos ends on the target;
        /// decSpeed is the speed reached, timeout the time (with margin) to get to that position.
        /// </summary>
        public static double DecelerationPosition(double cpos, double rpos, double speed, double acc, double dec, out double decSpeed, out double timeout)
        {
            double d = Math.Abs(rpos) / 360;
            double v = Math.Abs(speed);
            if (v * v / (2 * acc) + v * v / (2 * dec) > d)
                v = Math.Sqrt(2 * d * acc * dec / (acc + dec));
            double ddec = v * v / (2 * dec), dacc = v * v / (2 * acc);
            decSpeed = v;
            timeout = v > 0 ? (v / acc + (d - ddec - dacc) / v) * 1.5 + 1 : 1;
            return Norm360(cpos + rpos - Math.Sign(rpos) * ddec * 360);
        }
    }
}
