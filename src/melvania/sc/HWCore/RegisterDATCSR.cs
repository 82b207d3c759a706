/*
 * Names the four enable bits, 0 to 3, of a data stream control register. Each CSRBit gets this
 * register, its own name and its bit position.
 */
namespace melvania.sc.HWCore
{
    /// <summary>
    /// Data stream control: the sources that feed the ISO stream.
    /// </summary>
    public class RegisterDATCSR : ADCRegister
    {
        public CSRBit ADC_Enable;
        public CSRBit CBUSD_Enable;
        public CSRBit Xtim_Enable;
        public CSRBit BW63_Enable;

        public RegisterDATCSR(ADCRegisters mm, string name, uint offset)
            : base(mm, name, offset)
        {
            ADC_Enable = new CSRBit(this, "ADC_Enable", 0);
            CBUSD_Enable = new CSRBit(this, "CBUSD_Enable", 1);
            Xtim_Enable = new CSRBit(this, "Xtim_Enable", 2);
            BW63_Enable = new CSRBit(this, "BW63_Enable", 3);
        }
    }
}
