using IBsScanApi;
using melvania.sc.SurphBridge;
using norlania.lib.math;
using norlania.lib.math.scan;

namespace BsScanApi
{
    /// <summary>
    /// Scan planning over the configurations of the loaded calibration: the configuration data,
    /// the density limits and the time, point and file size estimates of SphericalScanData.
    /// </summary>
    public class ScannerCalculator : IScannerCalculator
    {
        public ScanModeParams SetConfiguration(ScanModeParams _mode, string _configName)
        {
            _mode.ConfigurationName = _configName;
            _mode.ConfigData = ScannerEnv.OpModes.GetConfigParams(_configName);
            return _mode;
        }

        public void CorrectAndSetDensity(ref ScanModeParams _mode)
        {
            SphericalScanData.CorrectDensityStatic(ref _mode);
        }

        public void GetScanEstimations(ref ScanModeParams _mode, out double _seconds, out long _points, out double _bytes)
        {
            var areas = new SphericalAreas();
            areas.Init(ZPolygon.FromArray(_mode.ScanRegions).ToDoubleArray());
            _seconds = SphericalScanData.GetTime(_mode, areas);
            _points = SphericalScanData.NPointsStatic(areas, _mode);
            _bytes = SphericalScanData.GetCprFileSize(_mode, areas);
        }
    }
}
