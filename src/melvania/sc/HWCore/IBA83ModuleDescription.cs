/*
 * Describes a BA83 converter board by version, chain mode and crystal frequency.
 */
namespace melvania.sc.HWCore
{
    public interface IBA83ModuleDescription
    {
        string BoardVer { get; }
        CONVMODE ConvMode { get; }
        double Fcrystal { get; }
    }
}
