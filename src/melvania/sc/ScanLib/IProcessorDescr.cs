/*
 * Processor description that looks up a station description by name.
 */
namespace melvania.sc.ScanLib
{
    public interface IProcessorDescr
    {
        IStationDescription GetStation(string name);
    }
}
