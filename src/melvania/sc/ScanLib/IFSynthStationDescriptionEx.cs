/*
 * Synthesizer station description that can also return its oscillators as an object.
 */
namespace melvania.sc.ScanLib
{
    public interface IFSynthStationDescriptionEx : IFSynthStationDescription
    {
        object GetOscillators();
    }
}
