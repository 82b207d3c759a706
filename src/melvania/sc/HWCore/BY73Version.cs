/*
 * Board versions passed to the BY7Y module constructors.
 */
namespace melvania.sc.HWCore
{
    public enum BY73Version
    {
        BY73_C,
        BY73_T2,
        BY7302,
        BY73_T1,
        BY73_TS,
        BY73_T3,
        BY74_B
    }
}
