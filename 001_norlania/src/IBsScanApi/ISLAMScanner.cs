using norlania.lib.math.scan;

namespace IBsScanApi
{
    /// <summary>
    /// Mobile (SLAM) and static scans of the SLAM scanner.
    /// </summary>
    public interface ISLAMScanner
    {
        void LaunchStaticScan(SphericalScanData spd);
        bool LaunchMobileScan();
        uint MirrorSpeed { get; set; }
        uint MobileMirrorSpeed { get; set; }
        double AzimuthSpeed { get; set; }
        double MobileAzimuthSpeed { get; set; }
        uint DecimationFactor { get; set; }
        double MinIntensity { get; set; }
    }
}
