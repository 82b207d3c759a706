/*
 * Write-only stream that appends log bytes to a file in the media's Log folder and can copy them
 * to the console and to another stream. Readers can fetch what was written. The file name is fixed
 * at the first write after creation or after CloseLogFile. Closing and writing again therefore
 * opens a new file when the date text differs, and appends to the same file otherwise. Writing,
 * flushing and closing share one lock. GetLogData and GetLogReader open their own shared read
 * handle without it.
 */
using System;
using System.IO;
using System.Text;
using norlania.surphpc.ispc;

namespace norlania.surphpc.media
{
    /// <summary>
    /// Write-only log stream appending to Log/&lt;date&gt;&lt;LogName&gt; in the media's work folder,
    /// opened on the first write; copies to the console and passes the bytes on when asked.
    /// </summary>
    public class m_Log : Stream, IGetLogData
    {
        public string LogName = ".log";
        public string DateTemplate = "yyyy_MM_dd_HH_mm";
        /// <summary>
        /// Must be set before the first write, because Write calls it to find the folder.
        /// </summary>
        public ISPCMedia media;
        public bool Encrypted;
        public bool CopyIntoConsole;
        public Stream ForwardStream;

        private readonly object m_lock = new object();
        private FileStream m_file;
        private string m_fileName;
        /// <summary>
        /// Set at construction, so TimeToClose counts from creation until the first write.
        /// </summary>
        private DateTime m_lastWrite = DateTime.Now;

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            // Length of the open file only; 0 when no file is open, even if a closed file has
            // content.
            get { lock (m_lock) return m_file != null ? m_file.Length : 0; }
        }

        public override long Position
        {
            get { return Length; }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                if (m_file == null)
                {
                    string folder = Path.Combine(media.GetWorkFolder(), "Log");
                    Directory.CreateDirectory(folder);
                    // The time is taken once, when the file is opened. Later writes keep going to
                    // this file however much time passes.
                    m_fileName = Path.Combine(folder, DateTime.Now.ToString(DateTemplate) + LogName);
                    // Append continues an existing file of the same name. ReadWrite sharing lets
                    // GetLogReader open it while this handle stays open.
                    m_file = new FileStream(m_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                }
                m_file.Write(buffer, offset, count);
                // Flushing on every write keeps the file current for readers.
                m_file.Flush();
                m_lastWrite = DateTime.Now;
                if (CopyIntoConsole)
                    Console.Write(Encoding.UTF8.GetString(buffer, offset, count));
                if (ForwardStream != null)
                    ForwardStream.Write(buffer, offset, count);
            }
        }

        public override void Flush()
        {
            lock (m_lock)
            {
                if (m_file != null)
                    m_file.Flush();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public string GetLogData(long pos, out long newPos)
        {
            // newPos stays at pos when there is no file, so a polling caller keeps its place.
            newPos = pos;
            using (FileStream fs = GetLogReader())
            {
                if (fs == null)
                    return "";
                // A position past the end is treated as a new, shorter file, and reading restarts
                // at 0. For example, pos 500 with a 120-byte file returns all 120 bytes and newPos
                // 120.
                if (pos > fs.Length)
                    pos = 0;
                fs.Seek(pos, SeekOrigin.Begin);
                string text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                // The next call should pass this length back as pos to get only newer text.
                newPos = fs.Length;
                return text;
            }
        }

        public string GetLogName()
        {
            return m_fileName;
        }

        public void CloseLogFile()
        {
            lock (m_lock)
            {
                if (m_file != null)
                    m_file.Close();
                m_file = null;
            }
        }

        public FileStream GetLogReader()
        {
            // Read once into a local, so the check and the open use the same name.
            string name = m_fileName;
            if (name == null || !File.Exists(name))
                return null;
            return new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// True when nothing was written for the given milliseconds.
        /// </summary>
        public bool TimeToClose(int _time)
        {
            return (DateTime.Now - m_lastWrite).TotalMilliseconds >= _time;
        }

        public bool IsLogOpen()
        {
            // Read without the lock, so the answer can be stale by the time the caller acts on it.
            return m_file != null;
        }

        protected override void Dispose(bool disposing)
        {
            // Closes the file through the same locked path as CloseLogFile.
            if (disposing)
                CloseLogFile();
            base.Dispose(disposing);
        }
    }
}
