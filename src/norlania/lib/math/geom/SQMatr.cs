/*
 * Accumulates a weighted least-squares problem and solves it. Each AddLine call adds w times the
 * outer product of the n coefficients to the n-by-n normal matrix, and w times the coefficients
 * times the right-hand side to its vector. GetBest copies both into an augmented matrix and solves
 * it by Gauss-Jordan elimination with partial pivoting. The accumulated sums are left untouched,
 * so more lines can still be added after solving.
 */
using System;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// Weighted least squares: AddLine takes n coefficients then the right-hand side; GetBest
    /// solves the normal equations.
    /// </summary>
    public class SQMatr
    {
        int m_n;
        double[,] m_a;
        double[] m_b;

        public SQMatr(int n)
        {
            m_n = n;
            m_a = new double[n, n];
            m_b = new double[n];
        }

        /// <summary>
        /// row needs at least n + 1 entries: indexes 0 to n-1 are the coefficients and index n is
        /// the right-hand side.
        /// </summary>
        public void AddLine(double[] row, double w)
        {
            for (int i = 0; i < m_n; i++)
            {
                for (int j = 0; j < m_n; j++) m_a[i, j] += w * row[i] * row[j];
                m_b[i] += w * row[i] * row[m_n];
            }
        }

        public void GetBest(double[] x)
        {
            int n = m_n;
            double[,] a = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) a[i, j] = m_a[i, j];
                a[i, n] = m_b[i];
            }
            for (int c = 0; c < n; c++)
            {
                int p = c;
                // Partial pivoting: picks the row at or below c with the largest magnitude in
                // column c.
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                for (int j = 0; j <= n; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                // A zero pivot leaves this column uneliminated, and the matching unknown comes out
                // as 0 below.
                if (a[c, c] == 0) continue;
                for (int r = 0; r < n; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c] / a[c, c];
                    for (int j = c; j <= n; j++) a[r, j] -= f * a[c, j];
                }
            }
            // After elimination the matrix is diagonal, so each unknown is its right-hand side
            // over its diagonal. For example, one unknown with the line (2, 4) at weight 1 gives a
            // = 4 and b = 8, so x = 2.
            for (int i = 0; i < n; i++) x[i] = a[i, i] == 0 ? 0 : a[i, n] / a[i, i];
        }
    }
}
