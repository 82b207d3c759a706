/*
 * Power block that only passes its station to FBPower, changing nothing.
 */
namespace melvania.sc.ScanLib
{
    public class FBPowerEx : FBPower
    {
        public FBPowerEx(CBUSStation st) : base(st)
        {
        }
    }
}
