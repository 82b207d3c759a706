/*
 * A one-bit field created with write-only access mode.
 */
namespace melvania.sc.HWCore
{
    public class CSRBitWO : CSRBit
    {
        public CSRBitWO(ADCRegister reg, string name, int bit)
            : base(reg, name, bit, AccessMode.WO)
        {
        }
    }
}
