/*
 * Tml parameter set of the pan axis, adding speeds, gearing, accuracy, an input-axis encoder count
 * with its Specified flag, and the TmlSetup, TmlSetupPos and TmlSetupWork tables.
 */
using System.Collections;

namespace melvania.sc.ScanLib
{
    public interface ITmlPanParameters : ITmlParameters
    {
        double VelocityFactor { get; }
        double TargetingSpeed { get; }
        double ReturnSpeed { get; }
        double TimeCorr { get; }
        int GearBox { get; }
        int RotationAccuracy { get; }
        int InputAxisEncoderCount { get; }
        bool CompletePass { get; }
        bool InputAxisEncoderCountSpecified { get; }
        Hashtable TmlSetup { get; }
        Hashtable TmlSetupPos { get; }
        Hashtable TmlSetupWork { get; }
    }
}
