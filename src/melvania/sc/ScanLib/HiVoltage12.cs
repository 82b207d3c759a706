/*
 * High-voltage block on a CBUS station adding nothing to CBUSFunctionalBlock.
 */
namespace melvania.sc.ScanLib
{
    public class HiVoltage12 : CBUSFunctionalBlock
    {
        public HiVoltage12(CBUSStation st) : base(st)
        {
        }
    }
}
