/*
 * Accumulates decoded scan points into a 360 by 360 grid of one-degree cells and renders that grid
 * as a grey bitmap. AddPoints folds each batch in under a lock on the grid and then raises the
 * refresh callback. GetBMP reads the grid under the same lock, so a producer thread and a drawing
 * thread can share one instance. The status callback fires once, on the first batch, and GetBMP
 * returns null until that batch has arrived.
 */
using System;
using System.Drawing;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Intensity image of the decoded points, one pixel per degree of pan (x) and mirror angle (y, row 0 at 0).
    /// </summary>
    public class ScanPreview
    {
        /// <summary>
        /// One full turn in point angle units, 2^28.
        /// </summary>
        const double Turn = 268435456.0;
        readonly int[,] m_img = new int[360, 360];
        bool m_started;

        public Action SetRefreshPictureNotifier { private get; set; }
        public Action SetImageStatusNotifier { private get; set; }

        public void AddPoints(int[] pts, int np)
        {
            if (!m_started)
            {
                m_started = true;
                SetImageStatusNotifier?.Invoke();
            }
            lock (m_img)
            {
                for (int i = 0; i < np; i++)
                {
                    // The low 28 bits hold the angle within one turn, so the cell index is always
                    // 0 to 359; 0x4000000 gives 90.
                    int x = (int)((pts[4 * i] & 0xfffffff) * 360.0 / Turn);
                    int y = (int)((pts[4 * i + 1] & 0xfffffff) * 360.0 / Turn);
                    // A cell keeps the strongest amplitude seen in it, not the latest one.
                    m_img[x, y] = Math.Max(m_img[x, y], pts[4 * i + 2]);
                }
            }
            SetRefreshPictureNotifier?.Invoke();
        }

        public Bitmap GetBMP()
        {
            if (!m_started)
                return null;
            var bmp = new Bitmap(360, 360);
            lock (m_img)
            {
                for (int x = 0; x < 360; x++)
                    for (int y = 0; y < 360; y++)
                    {
                        // Amplitude 4000 and above is white; 2000 gives 2000 * 255 / 4000 = 127.
                        int g = Math.Min(255, m_img[x, y] * 255 / 4000);
                        bmp.SetPixel(x, y, Color.FromArgb(g, g, g));
                    }
            }
            return bmp;
        }
    }
}
