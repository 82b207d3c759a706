using norlania.lib.math.scan;

namespace IBsScanApi
{
    /// <summary>
    /// Scan configuration, density correction and estimates of time and size.
    /// </summary>
    public interface IScannerCalculator
    {
        ScanModeParams SetConfiguration(ScanModeParams _mode, string _configName);
        void CorrectAndSetDensity(ref ScanModeParams _mode);
        void GetScanEstimations(ref ScanModeParams _mode, out double _seconds, out long _points, out double _bytes);
    }
}
