/*
 * Counters of one streamed section, plus error counts per source id. The error dictionary is only
 * touched under its own lock, so AddError and PrintStatistics can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace melvania.sc.ScanStreaming
{
    /// <summary>
    /// Outcome of a streamed section. ScanStatus: 0 end, 1 inner error, 2 pan speed, 3 stop,
    /// 4 no buffer.
    /// </summary>
    public class ScanStatusData
    {
        readonly Dictionary<int, int> m_errors = new Dictionary<int, int>();

        public int ScanStatus;
        public int NInpBuffers;
        public int NOutBuffers;
        public int PassNumber;
        public int BufId;
        public int BufLength;
        public bool IsCalibr;
        public IntPtr BufStart;

        /// <summary>
        /// Counts a bad record of the given source id.
        /// </summary>
        public void AddError(int sourceId)
        {
            lock (m_errors)
            {
                int n;
                // TryGetValue leaves n at 0 for a new source, so its first error stores 1.
                m_errors.TryGetValue(sourceId, out n);
                m_errors[sourceId] = n + 1;
            }
        }

        public void PrintStatistics(TextWriter log, Func<int, string> srcName, out bool errFlag, out int nErrors)
        {
            log.WriteLine("Scan status {0}, pass {1}, input buffers {2}, output buffers {3}", ScanStatus, PassNumber, NInpBuffers, NOutBuffers);
            nErrors = 0;
            lock (m_errors)
            {
                foreach (var e in m_errors)
                {
                    log.WriteLine("  Errors in source {0}: {1}", srcName(e.Key), e.Value);
                    // Example: 2 errors in source 3 and 1 in source 5 give nErrors 3 and errFlag
                    // true.
                    nErrors += e.Value;
                }
            }
            errFlag = nErrors > 0;
        }
    }
}
