/*
 * Three-component double vector with distance, length, normalization and componentwise arithmetic,
 * copied by value as a struct.
 */
using System;

namespace norlania.lib.math.geom
{
    public struct VD3
    {
        public double X, Y, Z;

        public VD3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double Dist2(VD3 p)
        {
            // Squared distance, for comparisons that can skip the square root.
            double dx = X - p.X, dy = Y - p.Y, dz = Z - p.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public double Dist(VD3 p)
        {
            return Math.Sqrt(Dist2(p));
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public VD3 Normalize()
        {
            double l = Length();
            // A zero-length vector is returned unchanged instead of being divided by zero.
            return l == 0 ? this : this * (1 / l);
        }

        public static VD3 operator *(VD3 a, double k)
        {
            return new VD3(a.X * k, a.Y * k, a.Z * k);
        }

        public static VD3 operator +(VD3 a, VD3 b)
        {
            return new VD3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static VD3 operator -(VD3 a, VD3 b)
        {
            return new VD3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public override string ToString()
        {
            // Formats one decimal per component with invariant culture, so the text uses '.'
            // whatever the system locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1} {1:F1} {2:F1}", X, Y, Z);
        }
    }
}
