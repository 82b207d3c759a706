/*
 * Declares the operations every scanner kind shares: identity, stopping a scan, the fan
 * components, configurations, behaviour flags, mirror state, axis position and setting the zero
 * position.
 */
namespace IBsScanApi
{
    /// <summary>
    /// Scanner operations shared by every scanner kind.
    /// </summary>
    public interface IScannerBase
    {
        int ScannerID();
        void StopCurrentScan();
        IHardwareComponentState GetMotorFan();
        IHardwareComponentState GetOpticalFan();
        string[] ScannerConfigs();
        string DefaultScannerConfig();
        bool DetailedLog { get; set; }
        bool ForceFindZero { get; set; }
        bool ScanSound { get; set; }
        bool StopMirrorAfterScan { get; set; }
        bool ZeroMarkFound { get; set; }
        bool MirrorDown();
        /// <summary>
        /// SPHScanner reports this value when a pan move fails.
        /// </summary>
        double Position();
        void SetZeroPosition();
    }
}
