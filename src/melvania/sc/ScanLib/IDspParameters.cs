/*
 * Drive settings of a DSP-controlled deflection axis: speed limits, acceleration, parking
 * position, encoder and Hall options, and a MotorSetup table keyed by name.
 * ParkingPositionSpecified tells whether ParkingPosition was given.
 */
using System.Collections.Generic;

namespace melvania.sc.ScanLib
{
    public interface IDspParameters : IDeflectionParameters
    {
        double MaxSpeed { get; }
        double MinSpeed { get; }
        double ParkingPosition { get; }
        double Acceleration { get; }
        double TargetingSpeed { get; }
        bool ParkingPositionSpecified { get; }
        bool UseMotionStatus { get; }
        bool HallSensorPresent { get; }
        bool SecondaryEncoderEnabled { get; }
        int PhaseOffset { get; }
        int HallMap { get; }
        int XilDivider { get; }
        Dictionary<string, object> MotorSetup { get; }
    }
}
