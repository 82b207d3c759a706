/*
 * Encoder count and divider of a deflection module.
 */
namespace melvania.sc.ScanLib
{
    public interface IEncoderParameters
    {
        double EncoderDivider { get; }
        int EncoderCount { get; }
    }
}
