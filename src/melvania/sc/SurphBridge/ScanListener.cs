/*
 * Phases reported through ScanListener. ScanStarterBase raises StartScan and EndScan.
 */
namespace melvania.sc.SurphBridge
{
    public enum ScanPhaseEvent
    {
        StartScan,
        EndScan,
        ScanInterrupted,
        Stop,
        CalibrationEnd,
        Data
    }

    public delegate void ScanListener(ScanPhaseEventArgs e);
}
