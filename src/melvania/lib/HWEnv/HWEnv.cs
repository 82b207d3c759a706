/*
 * Keeps two synchronized writers for hardware logging: Log takes every line, and ErrorLog takes
 * error lines prefixed with local date and time. Both start as discarding null writers, so output
 * written before SetStream or SetErrorLogPath is dropped.
 */
using System;
using System.IO;

namespace melvania.lib.HWEnv
{
    /// <summary>
    /// Hardware log: Log takes every line, ErrorLog (set by SetErrorLogPath) the error lines too.
    /// </summary>
    public static class HWEnv
    {
        public static TextWriter Log { get; private set; } = TextWriter.Synchronized(TextWriter.Null);
        public static TextWriter ErrorLog { get; private set; } = TextWriter.Synchronized(TextWriter.Null);

        public static void SetStream(TextWriter tw)
        {
            // A null argument falls back to the discarding writer, so Log is never null.
            Log = TextWriter.Synchronized(tw ?? TextWriter.Null);
        }

        /// <summary>
        /// Opens the error log at path for appending; its folder is created.
        /// </summary>
        public static void SetErrorLogPath(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // true opens in append mode, keeping earlier error lines; AutoFlush writes each line
            // through at once.
            var sw = new StreamWriter(path, true);
            sw.AutoFlush = true;
            ErrorLog = TextWriter.Synchronized(sw);
        }

        public static void WriteLine(string fmt, params object[] args)
        {
            Log.WriteLine(Format(fmt, args));
        }

        public static void WriteErrorLine(string fmt, params object[] args)
        {
            string s = Format(fmt, args);
            Log.WriteLine(s);
            ErrorLog.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, s);
        }

        public static void TraceError(Exception e)
        {
            WriteErrorLine(e.ToString());
        }

        internal static string Format(string fmt, object[] args)
        {
            // With no arguments fmt is written as is, so braces in a plain message such as an
            // exception text from TraceError do not make string.Format throw.
            return args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
        }
    }
}
