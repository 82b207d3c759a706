/*
 * Marker base for deflection parameter sets, extended by the Dsp and Tml parameter interfaces.
 */
namespace melvania.sc.ScanLib
{
    public interface IDeflectionParameters
    {
    }
}
