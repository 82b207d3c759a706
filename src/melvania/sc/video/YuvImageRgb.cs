using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace melvania.sc.video {
    public partial class YuvImage {

        /// <summary>
        /// YU12 (I420) frame: the Y plane of height rows of bpl bytes, then the U and V planes at
        /// half width and height; BT.601 integer form scaled by 256, rounded by Clip.
        /// </summary>
        public static Bitmap ToRgbBitmap(byte[] data, int width, int height, int bpl) {
            var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[bd.Stride];
            int uOff = bpl * height;
            int vOff = uOff + (bpl / 2) * (height / 2);
            for (int y = 0; y < height; y++) {
                int cRow = (y / 2) * (bpl / 2);
                for (int x = 0; x < width; x++) {
                    int c = 298 * (data[y * bpl + x] - 16);
                    int d = data[uOff + cRow + x / 2] - 128;
                    int e = data[vOff + cRow + x / 2] - 128;
                    row[3 * x] = Clip(c + 516 * d);
                    row[3 * x + 1] = Clip(c - 100 * d - 208 * e);
                    row[3 * x + 2] = Clip(c + 409 * e);
                }
                Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
            }
            bmp.UnlockBits(bd);
            return bmp;
        }
    } // YuvImage
}
