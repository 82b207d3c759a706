using System;

namespace norlania.lib.math.scan
{
    /// <summary>
    /// Contains data concerning the relation between the speed and data volume
    /// and the number of passes
    /// </summary>
    public class ConfigRelatedData
    {
        /// <summary>
        /// The configuration name
        /// </summary>
        public string ConfigName = "StandardConfig_1pass_HQ";

        /// <summary>
        /// The number of passes
        /// </summary>
        public int NPass = 1;

        /// <summary>
        /// The point rate, millions of points per second
        /// </summary>
        public double PointsRate = 0.208;

        /// <summary>Bytes per point</summary>
        public double BytesPerPoint = 21;

        /// <summary>
        /// The nominal compression ratio (only for time estimation)
        /// </summary>
        public double CompressCf = 1.4;

        /// <summary>
        /// Every field is overwritten from _prm; _prm must not be null.
        /// </summary>
        public void SetData(ConfigModeParams _prm)
        {
            ConfigName = _prm.configName;
            NPass = _prm.NPass;
            PointsRate = _prm.PointsRate;
            CompressCf = _prm.CompressCf;
            BytesPerPoint = _prm.BytesPerPoint;
        }

    }

    /// <summary>Extra parameters of a spherical scan</summary>
    public class ScanExtraParameters
    {
        /// <summary>
        /// Half of camera angle
        /// </summary>
        public double MarkerHalfAngle = 20;
        /// <summary>
        /// margin at beginning and the end of the pan
        /// </summary>
        public double DPanMargin = 1.0;
        /// <summary>
        /// additional margin, relative to DPanMargin, before a distance that passing
        /// it doew not require a restart
        /// </summary>
        public double DPanMinGap = 10.0;
        /// <summary>
        /// mirror margin and before the end of the scan, in degrees
        /// </summary>
        public double DMirrMargin = 3.0;
        /// <summary>
        /// setup time per pan segment
        /// </summary>
        public double TimePerSegment = 14.0;
        /// <summary>
        /// time in seconds per pass
        /// </summary>
        public double TimePerPass = 10.0;
    }

    /// <summary>
    /// Contains data concerning the density of points and the speed of the scanner
    /// </summary>
    public class ScanDensity
    {
        /// <summary>
        /// flag that speed was set
        /// </summary>
        public bool SpeedSet;

        /// <summary>
        /// density of horizontal scan
        /// </summary>
        public double HDens = 10;

        /// <summary>
        /// density of vertical scan
        /// </summary>
        public double VDens = 10;

        /// <summary>
        /// image density
        /// </summary>
        public double ImgDens = 30;

        /// <summary>
        /// vertical speed set by the user
        /// </summary>
        public double VSpeedSet = 20;

        /// <summary>
        /// horizontal speed set by the user
        /// </summary>
        public double HSpeedSet = 0.002;
    }

    /// <summary>
    /// coordinates of borders of the scanned area
    /// </summary>
    public class ScanRegion
    {
        public double Left;
        public double Right;
        public double Bottom;
        public double Top;

        public ScanRegion(double _left, double _right, double _bottom, double _top)
        {
            Left = _left; Right = _right; Bottom = _bottom; Top = _top;
        }

        public ScanRegion()
        {}
    }
}
