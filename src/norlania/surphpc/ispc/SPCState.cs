/*
 * Flag set of the model host's state, held in a 64-bit long so that bits above 31, the camera
 * flags, fit. Values combine with bitwise OR.
 */
using System;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// State flags of the Surphaser model host.
    /// </summary>
    [Flags]
    public enum SPCState : long
    {
        None = 0,
        Connected = 1L << 0,
        /// <summary>
        /// Alias of Connected on bit 0; both names test the same bit.
        /// </summary>
        ScannerConnected = Connected,
        ScanComplete = 1L << 1,
        ScanPaused = 1L << 2,
        ScanTilt = 1L << 3,
        ScanActive = 1L << 4,
        /// <summary>
        /// Alias of ScanActive; setting either one sets bit 4.
        /// </summary>
        Active = ScanActive,
        ScanThreadStarted = 1L << 5,
        ScanThreadEnded = 1L << 6,
        DisconnectedNoSignON = 1L << 7,
        FormalStopActive = 1L << 8,
        InitHWStarted = 1L << 9,
        InitializeRequested = 1L << 10,
        Initialized = 1L << 11,
        RPRMissing = 1L << 12,
        RPRRefreshPending = 1L << 13,
        RPRRefreshJobDone = 1L << 14,
        LowDiskSpace = 1L << 15,
        NoStorage = 1L << 16,
        WriteProtected = 1L << 17,
        OverBatteryRange = 1L << 18,
        Parking = 1L << 19,
        DriveBusy = 1L << 20,
        DriveError = 1L << 21,
        DoNotDisturb = 1L << 22,
        UnableToRegister = 1L << 23,
        AmpAlgProcError = 1L << 24,
        RangeAlgProcError = 1L << 25,
        ProcessingError = 1L << 26,
        UnableToBuildColorImage = 1L << 27,
        UnableToBuildDistImage = 1L << 28,
        CameraPowerOn = 1L << 29,
        CameraSetupError = 1L << 30,
        CameraHardwareSetupError = 1L << 31,
        /// <summary>
        /// Bit 32 and higher need the long base type. 1L keeps the shift in 64 bits, because an int
        /// 1 &lt;&lt; 32 masks the shift count to 0 and gives 1.
        /// </summary>
        CameraCBoardError = 1L << 32,
        CameraNoModule = 1L << 33
    }
}
