/*
 * Holds switches for hardware tracing; being a struct, PushTrace stores a copy that PopTrace
 * restores.
 */
namespace melvania.lib.HWEnv
{
    public struct TraceFlags
    {
        public bool trace;
        public bool VerifyRegisters;
        public bool DumpSPIRegisters;
        public bool SPItrace;
        public bool EMBtrace;
        public bool CBUSTrace;
    }
}
