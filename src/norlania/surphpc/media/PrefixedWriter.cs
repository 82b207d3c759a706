/*
 * TextWriter wrapper that puts the local time, with milliseconds, before each line and flushes the
 * inner writer after each newline. Only Write(char) is overridden. TextWriter's other Write
 * overloads fall back to it one character at a time, so every character passes through the prefix
 * logic.
 */
using System;
using System.IO;
using System.Text;

namespace norlania.surphpc.media
{
    /// <summary>
    /// Writes a time prefix at the start of each line and flushes the inner writer at each line end.
    /// </summary>
    public class PrefixedWriter : TextWriter
    {
        private readonly TextWriter m_inner;
        private bool m_lineStart = true;

        public PrefixedWriter(TextWriter _inner)
        {
            m_inner = _inner;
        }

        public override Encoding Encoding
        {
            get { return m_inner.Encoding; }
        }

        public override void Write(char value)
        {
            // The prefix is written lazily before a line's first character, so a final newline
            // leaves no dangling timestamp.
            if (m_lineStart)
            {
                m_inner.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                m_lineStart = false;
            }
            m_inner.Write(value);
            // Only '\n' ends a line; in "\r\n" the '\r' is written as ordinary content before it.
            if (value == '\n')
            {
                m_inner.Flush();
                m_lineStart = true;
            }
        }

        public override void Flush()
        {
            m_inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing this writer also disposes the inner one, so the wrapper owns it.
            if (disposing)
                m_inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
