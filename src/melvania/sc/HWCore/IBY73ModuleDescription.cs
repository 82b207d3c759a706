/*
 * Describes a BY73 board by its BoardVer string and MaintCode.
 */
namespace melvania.sc.HWCore
{
    public interface IBY73ModuleDescription
    {
        string BoardVer { get; }
        int MaintCode { get; }
    }
}
