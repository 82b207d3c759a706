/*
 * Board versions given to module constructors. Without explicit values, they number from 0 in
 * declaration order.
 */
namespace melvania.sc.HWCore
{
    public enum BAVersion
    {
        BA78,
        BA82C,
        BA83B,
        BA83C,
        BA83D,
        BA83E,
        BA83F,
        BA83G,
        BA87A,
        BA87B,
        BA87C,
        BA87D,
        BA87E,
        BA87F,
        BA88_C7_I1,
        BA88_C7_I2,
        BA88_C7_I3,
        BA88_C7_I4
    }
}
