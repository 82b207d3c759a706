/*
 * Power block whose IsDspSupported answers true, unlike FBPower, which answers false.
 */
namespace melvania.sc.ScanLib
{
    public class FBPowerDsp : FBPowerEx
    {
        public FBPowerDsp(CBUSStation st) : base(st)
        {
        }

        public override bool IsDspSupported()
        {
            return true;
        }
    }
}
