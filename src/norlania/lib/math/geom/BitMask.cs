/*
 * Boolean raster stored row by row at index y * NX + x, which can split its set cells into
 * connected regions.
 */
using System.Collections.Generic;

namespace norlania.lib.math.geom
{
    public class BitMask : MemBase
    {
        bool[] m_bits;

        public BitMask(int nx, int ny) : base(nx, ny)
        {
            m_bits = new bool[nx * ny];
        }

        public bool this[int x, int y]
        {
            get { return m_bits[y * NX + x]; }
        }

        public void SetBit(int x, int y)
        {
            m_bits[y * NX + x] = true;
        }

        /// <summary>
        /// Connected parts (4-neighbourhood) of the set bits, each as a mask of the full size.
        /// </summary>
        public BitMask[] SplitArea()
        {
            List<BitMask> res = new List<BitMask>();
            bool[] done = new bool[m_bits.Length];
            Stack<int> st = new Stack<int>();
            // Cells are scanned in row-major order, and each set cell not yet reached starts a new
            // part, so parts come out ordered by their first cell.
            for (int i = 0; i < m_bits.Length; i++)
            {
                if (!m_bits[i] || done[i]) continue;
                BitMask part = new BitMask(NX, NY);
                // Cells are marked when pushed rather than when popped, so each cell is pushed
                // only once.
                done[i] = true;
                st.Push(i);
                while (st.Count > 0)
                {
                    int k = st.Pop();
                    part.m_bits[k] = true;
                    int x = k % NX, y = k / NX;
                    // The x checks keep left and right neighbours in the same row; diagonal cells
                    // do not connect, so bits at (0,0) and (1,1) form two parts.
                    if (x > 0) Visit(k - 1, done, st);
                    if (x < NX - 1) Visit(k + 1, done, st);
                    if (y > 0) Visit(k - NX, done, st);
                    if (y < NY - 1) Visit(k + NX, done, st);
                }
                res.Add(part);
            }
            return res.ToArray();
        }

        void Visit(int k, bool[] done, Stack<int> st)
        {
            if (m_bits[k] && !done[k])
            {
                done[k] = true;
                st.Push(k);
            }
        }
    }
}
