/*
 * Saves raw frames as JPEG, either in grey from one byte per pixel or in colour through
 * ToRgbBitmap. Clip rounds a value scaled by 256 back into a byte.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace melvania.sc.video {
    public partial class YuvImage {

        public static void SaveAsGrayJpeg(string fn, byte[] data, int width, int height, int bpl) {
            using (var bmp = new Bitmap(width, height)) {
                for (int y = 0; y < height; y++) {
                    for (int x = 0; x < width; x++) {
                        // Reads one byte per pixel at y*width + x, so in a YUV420 frame only the
                        // leading Y plane, which holds brightness, is used.
                        byte c = data[y * width + x];
                        var color = System.Drawing.Color.FromArgb(c, c, c);
                        bmp.SetPixel(x, y, color);
                    }
                }
                bmp.Save(fn, ImageFormat.Jpeg);
            }
        }
        
        public static void SaveAsJpeg(string fn, byte[] data, int width, int height, int bpl) {
            using (Bitmap bmp = YuvImage.ToRgbBitmap(data, width, height, bpl))
                bmp.Save(fn, ImageFormat.Jpeg);
        }
        
        public static byte Clip(int v){
            // Adds half a step to round, then shifts down by 8 bits: 300 gives 428>>8 = 1. The
            // result is clamped to 0–255, so 70000 gives 255 and -300 gives 0.
            v = (v+128)>>8;
            if(v>255) v = 255; else if(v<0) v = 0;
            return (byte) v;
        }
    } // YuvImage

} // melvania.sc.video
