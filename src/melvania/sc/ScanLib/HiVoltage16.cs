/*
 * High-voltage block on a CBUS station adding nothing to CBUSFunctionalBlock.
 */
namespace melvania.sc.ScanLib
{
    public class HiVoltage16 : CBUSFunctionalBlock
    {
        public HiVoltage16(CBUSStation st) : base(st)
        {
        }
    }
}
