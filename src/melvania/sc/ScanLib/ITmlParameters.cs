/*
 * Drive settings of a Tml-controlled deflection axis: speed limits, acceleration, parking
 * position, Hall emulation options, encoder and divider settings, and the axis, port, reset time
 * and debug mode it uses. ParkingPositionSpecified tells whether ParkingPosition was given.
 */
namespace melvania.sc.ScanLib
{
    public interface ITmlParameters : IDeflectionParameters
    {
        double MaxSpeed { get; }
        double MinSpeed { get; }
        double ParkingPosition { get; }
        double Acceleration { get; }
        bool ParkingPositionSpecified { get; }
        bool UseMotionStatus { get; }
        bool HallEmulationPresent { get; }
        bool HallEmulationCodePresent { get; }
        bool SecondaryEncoderEnabled { get; }
        int DebugMode { get; }
        int TmlAxis { get; }
        int ResetTime { get; }
        int TmlPort { get; }
        int HallEmulationOffset { get; }
        int HallEmulationCode { get; }
        int XilDivider { get; }
    }
}
