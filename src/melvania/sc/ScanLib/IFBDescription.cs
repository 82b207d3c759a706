/*
 * Base description of a functional block, giving only whether it is enabled.
 */
namespace melvania.sc.ScanLib
{
    public interface IFBDescription
    {
        bool Enabled { get; }
    }
}
