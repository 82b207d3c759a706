namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A 12-bit DAC set in millivolts against its 2500 mV reference.
    /// </summary>
    public class CbusPrmDAC : CBUSHParameter
    {
        public const int ReferenceMV = 2500;

        public CbusPrmDAC(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }

        protected override int ToCode(int value)
        {
            return Clamp((int)((long)value * 4096 / ReferenceMV), 0xFFF);
        }
    }
}
