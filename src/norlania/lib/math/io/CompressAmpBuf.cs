using System.IO;
using System.IO.Compression;

namespace norlania.lib.math.io
{
    /// <summary>
    /// Compresses a line of amplitude samples: Deflate of the samples as little-endian 16-bit values.
    /// </summary>
    public static class CompressAmpBuf
    {
        public static byte[] Compress(short[] _buf)
        {
            if (_buf == null)
                return null;
            using (var ms = new MemoryStream())
            {
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true))
                using (var bw = new BinaryWriter(ds))
                {
                    foreach (short s in _buf)
                        bw.Write(s);
                }
                return ms.ToArray();
            }
        }
    }
}
