using melvania.lib.Interfaces;
using melvania.sc.ScanStreaming;
using melvania.sc.SurphBridge;
using norlania.lib.math.scan;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A scan starter as the scan API runs and stops it.
    /// </summary>
    public interface ISphericalScannerRun
    {
        bool Run(SphericalScanData spd);
        void StopScan();
        ISphericalInfoProvider ScanInfo { get; }
        ScanWriterN ScanWriter { get; set; }
        bool SavePrecomputedStream { set; }
        bool UseFastScan { set; }
        IC7ProcBuffers ProcBuf { set; }
        string LogFileName { set; }
        double[] TiltData { set; }
        bool Aborted { get; }
    }
}
