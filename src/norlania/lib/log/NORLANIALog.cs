/*
 * Hands out loggers that write one timestamped line per message to standard error, each tagged
 * with a type's name.
 */
using System;
using System.IO;

namespace norlania.lib.log
{
    public static class NORLANIALog
    {
        public static IBSILog GetLogger(Type t)
        {
            // A null type gives an empty tag.
            return new TypeLogger(t == null ? "" : t.Name, Console.Error);
        }

        private class TypeLogger : IBSILog
        {
            private readonly string m_tag;
            private readonly TextWriter m_sink;

            public TypeLogger(string tag, TextWriter sink)
            {
                m_tag = tag;
                m_sink = sink;
            }

            public void Info(string msg)
            {
                Write("INFO", msg);
            }

            public void Error(string msg)
            {
                Write("ERROR", msg);
            }

            public void Error(string msg, Exception e)
            {
                // The exception's ToString, including its stack trace, follows the message after a
                // space.
                Write("ERROR", msg + (e == null ? "" : " " + e));
            }

            private void Write(string level, string msg)
            {
                // Locking the sink serialises writes from the loggers that share it, so their
                // lines do not interleave.
                lock (m_sink)
                {
                    // Local time first, then the level, the tag in brackets and the message.
                    m_sink.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, level, m_tag, msg);
                }
            }
        }
    }
}
