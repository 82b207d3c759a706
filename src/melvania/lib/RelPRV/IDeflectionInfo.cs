/*
 * Deflection info; PrvDescription serves each member from the same-named attribute.
 */
namespace melvania.lib.RelPRV
{
    public interface IDeflectionInfo
    {
        double AX { get; }
        int[] MarkerAngles { get; }
        bool EncHaveSupport { get; }
        int SupportStart { get; }
        int SupportEnd { get; }
    }
}
