/*
 * Selects normal ISO streaming or the sequential test mode.
 */
namespace melvania.sc.HWCore
{
    public enum IsoType
    {
        Normal,
        SequentialTest
    }
}
