/*
 * Block bound to a CBUS station, adding nothing to CBUSFunctionalBlock.
 */
namespace melvania.sc.ScanLib
{
    public class FBLoopback : CBUSFunctionalBlock
    {
        public FBLoopback(CBUSStation st) : base(st)
        {
        }
    }
}
