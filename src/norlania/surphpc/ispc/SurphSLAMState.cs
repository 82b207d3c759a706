/*
 * One bit for each server condition, plus composite masks. A composite holds several bits, so
 * comparing a state for equality with it is true only when all of them are set and no other bit
 * is.
 */
using System;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// State word of the SLAM server, sent as uint32 on the wire by getstate.
    /// </summary>
    [Flags]
    public enum SurphSLAMState : uint
    {
        SLAM_SERVER_NONE = 0,
        SLAM_SERVER_NOT_CONNECTED = 0x1,
        SLAM_SERVER_MANAGER_OPENED = 0x2,
        SLAM_SERVER_RPR_RECEIVED = 0x4,
        SLAM_SERVER_RPR_VALID = 0x8,
        SLAM_SERVER_NO_VALID_RPR = 0x10,
        SLAM_SERVER_SCANNERINFO_FAILED = 0x20,
        SLAM_SERVER_STATIC_SCAN_RUNNING = 0x40,
        SLAM_SERVER_MOBILE_SCAN_RUNNING = 0x80,
        SLAM_SERVER_STOP_SCAN_RUNNING = 0x100,
        SLAM_SERVER_CALIBRATE_MOTORS = 0x200,
        SLAM_SERVER_EMERGENCYSTOP_PUSHED = 0x400,

        /// <summary>
        /// Same bit as SLAM_SERVER_NOT_CONNECTED.
        /// </summary>
        Disconnected = SLAM_SERVER_NOT_CONNECTED,
        /// <summary>
        /// Covers either a static or a mobile scan running.
        /// </summary>
        HasData = SLAM_SERVER_STATIC_SCAN_RUNNING | SLAM_SERVER_MOBILE_SCAN_RUNNING,
        Scanning = HasData | SLAM_SERVER_STOP_SCAN_RUNNING,
        /// <summary>
        /// Groups the three error conditions: no valid RPR, scanner info failure and emergency stop
        /// pushed.
        /// </summary>
        Failed = SLAM_SERVER_NO_VALID_RPR | SLAM_SERVER_SCANNERINFO_FAILED | SLAM_SERVER_EMERGENCYSTOP_PUSHED
    }
}
