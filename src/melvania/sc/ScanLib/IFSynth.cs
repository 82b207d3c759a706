/*
 * Synthesizer blocks report their type; BASiLab is the only type defined.
 */
namespace melvania.sc.ScanLib
{
    public enum FSynthType
    {
        BASiLab
    }

    public interface IFSynth
    {
        FSynthType GetFSynthType();
    }
}
