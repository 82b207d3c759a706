using System.Text;

namespace norlania.lib.math.io
{
    public static class CRC32
    {
        /// <summary>
        /// Hex text of the bytes, two digits each.
        /// </summary>
        public static string ByteArray2String(byte[] _data)
        {
            var sb = new StringBuilder(_data.Length * 2);
            foreach (byte b in _data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
