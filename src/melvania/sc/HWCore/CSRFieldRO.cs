/*
 * A multi-bit register field created with read-only access mode.
 */
namespace melvania.sc.HWCore
{
    public class CSRFieldRO : CSRField
    {
        public CSRFieldRO(ADCRegister reg, string name, int pos, int len)
            : base(reg, name, pos, len, AccessMode.RO)
        {
        }
    }
}
