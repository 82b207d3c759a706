/*
 * Declares pan-check flags and the scan settings a spherical scanner exposes; mirror speed, pan
 * speed and data length are also settable.
 */
using System;

namespace melvania.lib.Interfaces
{
    /// <summary>
    /// The low two bits form one choice: options &amp; PanMask yields CheckPan 0, NoCheckPan 1,
    /// ZeroPan 2 or FalsePan 3; CheckPan and None are both 0.
    /// </summary>
    [Flags]
    public enum PanCheckOptions
    {
        CheckPan = 0,
        NoCheckPan = 0x1,
        ZeroPan = 0x2,
        FalsePan = 0x3,
        PanMask = 0x3,
        FalseMirror = 0x4,
        None = 0,
        Absolute = 0x8,
        noAt0Max = 0x10
    };

    public interface ISphericalInfoProvider
    {
        double StartAngle { get; }
        double MirrorSpeed { get; set; }
        double PanSpeed { get; set; }
        double Sector { get; }
        bool ChkZero { get; }
        long DataLength { get; set; }
        double Time0 { get; }
        double VRes { get; }
        double HRes { get; }
        PanCheckOptions CheckPan{ get; }
        bool UseAbsoluteAzimuth { get; }
        bool UseParkingPosition { get; }
        int ParkingPosition { get; }

    }
}
