/*
 * A one-bit field created with read-only access mode.
 */
namespace melvania.sc.HWCore
{
    public class CSRBitRO : CSRBit
    {
        public CSRBitRO(ADCRegister reg, string name, int bit)
            : base(reg, name, bit, AccessMode.RO)
        {
        }
    }
}
