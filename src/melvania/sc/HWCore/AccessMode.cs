/*
 * Field access modes. SValue leaves RO fields out of the written word.
 */
namespace melvania.sc.HWCore
{
    public enum AccessMode
    {
        RW,
        RO,
        WO
    }
}
