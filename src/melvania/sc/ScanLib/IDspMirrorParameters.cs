/*
 * DSP parameter set of a mirror axis, adding the bMirrorDown flag.
 */
namespace melvania.sc.ScanLib
{
    public interface IDspMirrorParameters : IDspParameters
    {
        bool bMirrorDown { get; }
    }
}
