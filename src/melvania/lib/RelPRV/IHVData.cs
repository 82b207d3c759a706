/*
 * Values T0, A, B, HV_V0 and two auto flags; PrvDescription gives 0 or false when an attribute is
 * missing.
 */
namespace melvania.lib.RelPRV
{
    public interface IHVData
    {
        double T0 { get; }
        double A { get; }
        double B { get; }
        int HV_V0 { get; }
        bool HasAutoMode { get; }
        bool Auto { get; }
    }
}
