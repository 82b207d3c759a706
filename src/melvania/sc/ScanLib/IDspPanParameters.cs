/*
 * DSP parameter set of the pan axis, adding return speed, gearing, accuracy and an input-axis
 * encoder count that InputAxisEncoderCountSpecified marks as given.
 */
namespace melvania.sc.ScanLib
{
    public interface IDspPanParameters : IDspParameters
    {
        double ReturnSpeed { get; }
        double TimeCorr { get; }
        int GearBox { get; }
        int RotationAccuracy { get; }
        int InputAxisEncoderCount { get; }
        bool CompletePass { get; }
        bool InputAxisEncoderCountSpecified { get; }
    }
}
