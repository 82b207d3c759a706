using System;
using System.Collections.Generic;

namespace melvania.CorrLib
{
    /// <summary>
    /// Collects points of the periodic unit cube of dimension dim on a grid of cells and gives the
    /// centre of the densest cell.
    /// </summary>
    public class FindDensePoint
    {
        const int NCELL = 16;
        const int MAXPTS = 100000;
        int m_dim, m_count;
        Dictionary<long, int> m_cells = new Dictionary<long, int>();
        Dictionary<long, double[]> m_sums = new Dictionary<long, double[]>();

        public FindDensePoint(int dim)
        {
            m_dim = dim;
        }

        public bool IsFull()
        {
            return m_count >= MAXPTS;
        }

        public void AddPoint(double[] p)
        {
            long key = 0;
            double[] q = new double[m_dim];
            for (int i = 0; i < m_dim; i++)
            {
                q[i] = p[i] - Math.Floor(p[i]);
                key = key * NCELL + Math.Min(NCELL - 1, (int)(q[i] * NCELL));
            }
            int n;
            m_cells.TryGetValue(key, out n);
            m_cells[key] = n + 1;
            double[] s;
            if (!m_sums.TryGetValue(key, out s)) m_sums[key] = s = new double[m_dim];
            for (int i = 0; i < m_dim; i++) s[i] += q[i];
            m_count++;
        }

        /// <summary>
        /// Mean of the points in the densest cell; area is that cell's share of all points. Null
        /// when empty.
        /// </summary>
        public double[] GetBestArea(out double area)
        {
            area = 0;
            long best = -1;
            int bn = 0;
            foreach (KeyValuePair<long, int> kv in m_cells)
                if (kv.Value > bn) { bn = kv.Value; best = kv.Key; }
            if (best < 0) return null;
            area = (double)bn / m_count;
            double[] r = new double[m_dim];
            for (int i = 0; i < m_dim; i++) r[i] = m_sums[best][i] / bn;
            return r;
        }
    }
}
