/*
 * Sends the bytes gathered by RecFileBuffered straight to a .c3d file, which is created or
 * truncated. The file is opened with FileShare.Read, so other readers such as C3DRecordReader can
 * open it while it is still being written.
 */
using System.IO;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// .c3d file on disk: records one after another, no file header.
    /// </summary>
    public class RecFileC3D : RecFileBuffered
    {
        FileStream m_fs;

        public RecFileC3D(string path)
        {
            FileName = path;
            m_fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        protected override void WriteBuf(int bytes)
        {
            m_fs.Write(Buffer, 0, bytes);
        }

        public override void DoClose()
        {
            // base.DoClose runs before the stream is closed, so any WriteBuf call it makes still
            // finds the stream open. Setting m_fs to null marks the file closed and makes repeat
            // calls return at once.
            lock (m_lock)
            {
                if (m_fs == null)
                    return;
                base.DoClose();
                m_fs.Close();
                m_fs = null;
            }
        }

        public override bool Closed()
        {
            return m_fs == null;
        }
    }
}
