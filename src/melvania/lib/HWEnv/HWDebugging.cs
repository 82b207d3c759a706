using System.Collections.Generic;
using System.IO;
using norlania.lib.system;

namespace melvania.lib.HWEnv
{
    /// <summary>
    /// Emulation settings, read once from the exe's config, and the hardware trace flags.
    /// </summary>
    public static class HWDebugging
    {
        public static TraceFlags Trace;
        private static readonly Stack<TraceFlags> m_traceStack = new Stack<TraceFlags>();

        public static bool EmulationMode { get; set; } = AppConfig.GetBool("HWDebugging.EmulationMode", false);
        public static int EmulationScannerID { get; } = AppConfig.GetInt("HWDebugging.EmulationScannerID", 0);
        public static string EmulationC3DFile { get; } = AppConfig.GetString("HWDebugging.EmulationC3DFile", "");

        /// <summary>
        /// True in emulation when the replay file exists (relative to the current directory).
        /// </summary>
        public static bool UseFileForStreaming()
        {
            return EmulationMode && !string.IsNullOrEmpty(EmulationC3DFile) && File.Exists(EmulationC3DFile);
        }

        public static void PushTrace()
        {
            lock (m_traceStack)
                m_traceStack.Push(Trace);
        }

        public static void PopTrace()
        {
            lock (m_traceStack)
            {
                if (m_traceStack.Count > 0)
                    Trace = m_traceStack.Pop();
            }
        }

        public static void DiagnosticMessage(string msg)
        {
            HWEnv.WriteErrorLine(msg);
        }
    }
}
