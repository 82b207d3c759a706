/*
 * Empty marker for synthesizer station descriptions; the Ex interface adds oscillators.
 */
namespace melvania.sc.ScanLib
{
    public interface IFSynthStationDescription
    {
    }
}
