/*
 * Defines result codes for a density check and the bit flags that select calibration, panning and
 * output options for a scan.
 */
using System;
using norlania.lib.math.scan;

namespace norlania.lib.math.scan
{
    public enum CheckDensityError
    {
        NoError = 0,
        LowHDensity,
        HighHDensity,
        LowVDensity,
        HighVDensity
    }


    [Flags]
    public enum ScanCalibrationOptions
    {
        NONE = 0,
        CALIBR_ONCE = 1,
        CALIBR_BEFORE = 2,
        CALIBR_AFTER = 4,
        /// <summary>
        /// CALIBR_ALL is 7, the union of CALIBR_ONCE, CALIBR_BEFORE and CALIBR_AFTER; none is the
        /// same value as NONE (0), and PANORAMIC the same as PAN_RETURN2ORIG (8).
        /// </summary>
        CALIBR_ALL = 1+2+4,  
        PAN_RETURN2ORIG = 8,
        CREATE_2D_IMAGE = 16,
        RESET_PAN_TOZERO = 32,
        ForceRTImage = 64,
        none = NONE,
        PANORAMIC = PAN_RETURN2ORIG,
        SOFT = 128,
        RAYS = 256,
        PIXELS = 512,
        COREGISTRATE = 1024,
        PREVIEW = 2048,
        CALIBPIX = 4096,
        SCAN_FILE_SAVE = 8192,
        offset = 16384,
        Back = 32768,
        opticalSet = 65536
    }

}
