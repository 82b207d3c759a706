/*
 * Defines calibration-section flags, front and back preview flags, and a serializable set of
 * per-mode configuration values.
 */
using System;
using System.Runtime.Serialization;

namespace norlania.lib.math.scan
{
    /// <summary>
    /// Bits differ from ScanCalibrationOptions: ALL is its own bit 16, not ONCE|BEFORE|AFTER, and
    /// SOFT is 32 here but 128 there, so a cast between the two changes meaning.
    /// </summary>
    [Flags]
    public enum CalibrSect
    {
        NONE = 0,
        ONCE = 1,
        BEFORE = 2,
        AFTER = 4,
        ALL = 16,
        LASERSHUTTER = 8,
        SOFT = 32,
        RAYS = 64,
        PIXELS = 128
    }

    [Flags]
    public enum PreviewMask
    {
        Front = 0x1,
        Back = 0x2
    };

    [DataContract]
    public struct ConfigModeParams
    {
        [DataMember]
        public int NPass ;
        [DataMember]
        public string configName;
        [DataMember]
        public double BytesPerPoint ;
        [DataMember]
        public double PointsRate ;
        [DataMember]
        public double CompressCf;
    };
}
