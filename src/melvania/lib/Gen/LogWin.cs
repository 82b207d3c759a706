/*
 * Keeps the log writers of one LogWin plus a static Default instance, which TraceError and
 * SetProgressAndStatus report through; progress is only stored, while each change of status text
 * writes one line to LogMaint.
 */
using System;
using System.IO;

namespace melvania.lib.Gen
{
    /// <summary>
    /// The program's log writers: Log (detailed), LogEx (info), LogMaint (maintenance), and the
    /// progress of the running job. Status text changes go to LogMaint.
    /// </summary>
    public class LogWin : IProgress
    {
        public static LogWin Default { get; set; } = new LogWin(TextWriter.Null);

        public TextWriter Log;
        public TextWriter LogEx;
        public TextWriter LogMaint;
        private int m_progress;
        private string m_text;

        public LogWin(TextWriter tw) : this(tw, tw)
        {
        }

        public LogWin(TextWriter tw, TextWriter twex)
        {
            // Log and LogMaint share one synchronized wrapper, so their lines go to the same
            // writer.
            Log = LogMaint = TextWriter.Synchronized(tw);
            LogEx = TextWriter.Synchronized(twex);
        }

        public static void TraceError(Exception e)
        {
            Default.LogEx.WriteLine(e.ToString());
        }

        public static void SetProgressAndStatus(int i, int n, string text)
        {
            // 100L keeps 100 * i from overflowing int; i = 3, n = 8 gives 37 by integer division,
            // and n of zero or less gives 0.
            Default.SetProgress(n > 0 ? (int)(100L * i / n) : 0);
            Default.SetText(text);
        }

        public void SetProgress(int percent)
        {
            m_progress = percent;
        }

        public void SetText(string text)
        {
            if (text != m_text)
                LogMaint.WriteLine(text);
            m_text = text;
        }
    }
}
