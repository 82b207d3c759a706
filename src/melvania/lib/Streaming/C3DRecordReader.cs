using System;
using System.IO;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// Reads the records of a .c3d file in order.
    /// </summary>
    public class C3DRecordReader : IDisposable
    {
        readonly BinaryReader m_rd;

        public C3DRecordReader(string path)
        {
            m_rd = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        /// <summary>
        /// False at the end of the file or at a cut-off record.
        /// </summary>
        public bool Next(out int type, out byte[] payload)
        {
            type = 0;
            payload = null;
            var head = m_rd.ReadBytes(8);
            if (head.Length < 8)
                return false;
            type = BitConverter.ToInt32(head, 0);
            int len = BitConverter.ToInt32(head, 4);
            if (len < 0)
                return false;
            payload = m_rd.ReadBytes(len);
            if (payload.Length < len)
                return false;
            m_rd.ReadBytes((4 - (len & 3)) & 3);
            return true;
        }

        public void Dispose()
        {
            m_rd.Close();
        }
    }
}
