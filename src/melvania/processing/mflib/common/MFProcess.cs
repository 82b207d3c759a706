using System;
using System.Collections;
using melvania.lib.Gen;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A step of a processing chain. EndProcess marks it complete and closes it once.
    /// </summary>
    public abstract class MFProcess
    {
        public bool IsComplete;

        public void EndProcess()
        {
            if (IsComplete)
                return;
            IsComplete = true;
            DoClose();
        }

        public abstract void Abort();
        public abstract void DoClose();

        public static bool IsArrayComplete(MFProcess[] procs)
        {
            foreach (MFProcess p in procs)
                if (!p.IsComplete)
                    return false;
            return true;
        }

        /// <summary>
        /// Runs the chain of every scan in heads over all its lines, then ends it. On an error the
        /// chains are aborted and the error is passed on.
        /// </summary>
        public static void ComputeChain(ArrayList heads, string title)
        {
            int total = 0, done = 0;
            foreach (MFScan s in heads)
                total += s.Lines.Count;
            try
            {
                foreach (MFScan s in heads)
                {
                    MFProcessCheckedPoint head = s.Chain;
                    foreach (MFPtsLine line in s.Lines)
                    {
                        if (head.IsComplete)
                            break;
                        head.Process(line);
                        LogWin.SetProgressAndStatus(++done, total, title);
                    }
                    head.EndProcess();
                }
            }
            catch (Exception)
            {
                foreach (MFScan s in heads)
                    s.Chain.Abort();
                throw;
            }
        }
    }
}
