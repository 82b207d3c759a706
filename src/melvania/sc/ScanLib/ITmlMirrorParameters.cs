/*
 * Tml parameter set of a mirror axis, adding the bMirrorDown flag.
 */
namespace melvania.sc.ScanLib
{
    public interface ITmlMirrorParameters : ITmlParameters
    {
        bool bMirrorDown { get; }
    }
}
