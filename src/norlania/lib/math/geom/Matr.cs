/*
 * Holds an affine transform as a 4x4 matrix that starts as the identity, maps points with its top
 * three rows, and composes transforms by matrix product. Text files round-trip through LoadMatr
 * and Save, one row of four numbers per line.
 */
using System.Globalization;
using System.IO;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// An affine transform of points in um, p' = M p, kept as a 4x4 matrix. Its text form (.tra) is
    /// three or four lines of four numbers; a line with fewer numbers is skipped.
    /// </summary>
    public class Matr
    {
        public double[,] M = new double[4, 4];

        public Matr()
        {
            // With the identity as the start, a file with only three valid rows keeps the bottom
            // row 0 0 0 1.
            for (int i = 0; i < 4; i++) M[i, i] = 1;
        }

        public VD3 Apply(VD3 p)
        {
            // Column 3 is the translation; row 3 is not read, so the result assumes it is 0 0 0 1.
            return new VD3(M[0, 0] * p.X + M[0, 1] * p.Y + M[0, 2] * p.Z + M[0, 3],
                M[1, 0] * p.X + M[1, 1] * p.Y + M[1, 2] * p.Z + M[1, 3],
                M[2, 0] * p.X + M[2, 1] * p.Y + M[2, 2] * p.Z + M[2, 3]);
        }

        public static Matr operator *(Matr a, Matr b)
        {
            Matr r = new Matr();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    // The product applies b first: (a * b).Apply(p) equals a.Apply(b.Apply(p))
                    // when both bottom rows are 0 0 0 1.
                    for (int k = 0; k < 4; k++) s += a.M[i, k] * b.M[k, j];
                    r.M[i, j] = s;
                }
            return r;
        }

        public static Matr LoadMatr(string fn)
        {
            Matr r = new Matr();
            int row = 0;
            foreach (string line in File.ReadAllLines(fn))
            {
                string[] w = line.Split(new char[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Numbers past the fourth on a line and rows after the fourth valid one are
                // ignored. A non-numeric word among the first four makes double.Parse throw.
                if (w.Length < 4 || row > 3) continue;
                for (int j = 0; j < 4; j++) r.M[row, j] = double.Parse(w[j], CultureInfo.InvariantCulture);
                row++;
            }
            return r;
        }

        public void Save(string fn)
        {
            using (StreamWriter sw = new StreamWriter(fn))
            {
                // The "R" format with the invariant culture lets LoadMatr read back the same
                // doubles.
                for (int i = 0; i < 4; i++)
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R} {3:R}", M[i, 0], M[i, 1], M[i, 2], M[i, 3]));
            }
        }
    }
}
