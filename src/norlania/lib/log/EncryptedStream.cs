/*
 * A write-only stream over a file that passes each write straight to the underlying FileStream,
 * with the bytes unchanged. The file is either created anew or appended to, and other processes
 * may read it while it is open. Reading, seeking, setting the position and setting the length
 * throw NotSupportedException, while Length and Position report the file's own values. Disposing
 * the stream disposes the file.
 */
using System.IO;

namespace norlania.lib.log
{
    public class EncryptedStream : Stream
    {
        private readonly FileStream m_file;

        public EncryptedStream(string fileName, bool append)
        {
            m_file = new FileStream(fileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return m_file.Length; } }
        public override long Position { get { return m_file.Position; } set { throw new System.NotSupportedException(); } }

        public override void Flush()
        {
            m_file.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_file.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            // The file is closed only on explicit disposal, not from a finalizer.
            if (disposing)
                m_file.Dispose();
            base.Dispose(disposing);
        }
    }
}
