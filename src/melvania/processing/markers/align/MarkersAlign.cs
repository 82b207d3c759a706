/*
 * Finds the rotation, optional scale and translation that best carry the src points onto the dst
 * points, paired by index, and returns them as one Matr. The scaled rotation fills the 3x3 part
 * and the translation fills column 3. Both sets are centred, their cross-covariance builds a
 * symmetric 4x4 matrix, and that matrix's top eigenvector is the rotation quaternion.
 */
using System;
using norlania.lib.math.geom;

namespace melvania.processing.markers.align
{
    /// <summary>
    /// Least-squares fit dst = s R src + t over point pairs (Horn's quaternion method); the scale s
    /// is fitted only when asked, else 1.
    /// </summary>
    internal static class MarkersAlign
    {
        internal static Matr DoAlign(VD3[] dst, VD3[] src, bool fitScale)
        {
            // dst and src must have equal length. With no pairs the centroids become non-finite.
            int n = dst.Length;
            VD3 cd = new VD3(), cs = new VD3();
            for (int i = 0; i < n; i++) { cd = cd + dst[i]; cs = cs + src[i]; }
            cd = cd * (1.0 / n); cs = cs * (1.0 / n);
            // S[j,k] sums centred src component j times centred dst component k; a centred pair
            // with src (1,0,0) and dst (0,1,0) adds 1 to S[0,1].
            double[,] S = new double[3, 3];
            for (int i = 0; i < n; i++)
            {
                double[] a = V(src[i] - cs), b = V(dst[i] - cd);
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++) S[j, k] += a[j] * b[k];
            }
            // For a unit quaternion q, qᵀNq equals the summed dot products of rotated src and dst
            // deviations, so the largest eigenvalue gives the best rotation.
            double[,] N = {
                { S[0,0] + S[1,1] + S[2,2], S[1,2] - S[2,1], S[2,0] - S[0,2], S[0,1] - S[1,0] },
                { S[1,2] - S[2,1], S[0,0] - S[1,1] - S[2,2], S[0,1] + S[1,0], S[2,0] + S[0,2] },
                { S[2,0] - S[0,2], S[0,1] + S[1,0], -S[0,0] + S[1,1] - S[2,2], S[1,2] + S[2,1] },
                { S[0,1] - S[1,0], S[2,0] + S[0,2], S[1,2] + S[2,1], -S[0,0] - S[1,1] + S[2,2] } };
            double[] q = MaxEigenVector(N);
            double w = q[0], x = q[1], y = q[2], z = q[3];
            // This is the rotation of the unit quaternion (w,x,y,z). The eigenvector already has
            // unit length because Jacobi's v is orthogonal; q = (1,0,0,0) gives the identity.
            double[,] R = {
                { w*w + x*x - y*y - z*z, 2 * (x*y - w*z), 2 * (x*z + w*y) },
                { 2 * (x*y + w*z), w*w - x*x + y*y - z*z, 2 * (y*z - w*x) },
                { 2 * (x*z - w*y), 2 * (y*z + w*x), w*w - x*x - y*y + z*z } };
            Matr m = new Matr();
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++) m.M[j, k] = R[j, k];
            double s = 1;
            // The scale s is the projection of the rotated src deviations onto the dst deviations,
            // divided by the src spread. When all src points coincide, den is 0 and s stays 1.
            if (fitScale)
            {
                double num = 0, den = 0;
                for (int i = 0; i < n; i++)
                {
                    VD3 r = m.Apply(src[i] - cs);
                    VD3 d = dst[i] - cd;
                    num += r.X * d.X + r.Y * d.Y + r.Z * d.Z;
                    den += (src[i] - cs).Dist2(new VD3());
                }
                if (den > 0) s = num / den;
            }
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++) m.M[j, k] *= s;
            // The translation puts the src centroid onto the dst centroid once the scaled rotation
            // is in place.
            VD3 t = cd - m.Apply(cs);
            m.M[0, 3] = t.X; m.M[1, 3] = t.Y; m.M[2, 3] = t.Z;
            return m;
        }

        static double[] V(VD3 p)
        {
            return new double[] { p.X, p.Y, p.Z };
        }

        // Jacobi rotations of the symmetric matrix a; the eigenvector of its largest eigenvalue.
        static double[] MaxEigenVector(double[,] a)
        {
            // a is overwritten in place. Each rotation zeroes a[p,r] and is collected into v,
            // whose columns become eigenvectors; the loop stops when the off-diagonal squares sum
            // below 1e-30 or after 50 sweeps.
            const int n = 4;
            double[,] v = new double[n, n];
            for (int i = 0; i < n; i++) v[i, i] = 1;
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = 0;
                for (int p = 0; p < n; p++)
                    for (int r = p + 1; r < n; r++) off += a[p, r] * a[p, r];
                if (off < 1e-30) break;
                for (int p = 0; p < n; p++)
                    for (int r = p + 1; r < n; r++)
                    {
                        if (a[p, r] == 0) continue;
                        // th is the cotangent of twice the angle, and t is the smaller tangent
                        // root, which keeps the angle within 45°. th = 0, meaning equal diagonals,
                        // gives t = 1.
                        double th = (a[r, r] - a[p, p]) / (2 * a[p, r]);
                        double t = Math.Sign(th == 0 ? 1 : th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < n; k++)
                        {
                            // The column update followed by the row update forms JᵀaJ, which keeps
                            // a symmetric.
                            double akp = a[k, p], akr = a[k, r];
                            a[k, p] = c * akp - s * akr; a[k, r] = s * akp + c * akr;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k], ark = a[r, k];
                            a[p, k] = c * apk - s * ark; a[r, k] = s * apk + c * ark;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = v[k, p], vkr = v[k, r];
                            v[k, p] = c * vkp - s * vkr; v[k, r] = s * vkp + c * vkr;
                        }
                    }
            }
            int best = 0;
            // After convergence the diagonal holds the eigenvalues; if a[2,2] is the largest,
            // column 2 of v is returned.
            for (int i = 1; i < n; i++) if (a[i, i] > a[best, best]) best = i;
            return new double[] { v[0, best], v[1, best], v[2, best], v[3, best] };
        }
    }
}
