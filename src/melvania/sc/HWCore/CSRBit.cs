/*
 * A one-bit register field. SetOn and SetOff change only the soft value, which the register's Sync
 * then writes.
 */
namespace melvania.sc.HWCore
{
    public class CSRBit : CSRField
    {
        public CSRBit(ADCRegister reg, string name, int bit, AccessMode mode = AccessMode.RW)
            : base(reg, name, bit, 1, mode)
        {
        }

        public void SetOn()
        {
            SValue = 1;
        }

        public void SetOff()
        {
            SValue = 0;
        }
    }
}
