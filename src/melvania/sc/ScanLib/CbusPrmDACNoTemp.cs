namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A DAC set with its raw code, limited to the DAC's bits; no temperature table.
    /// </summary>
    public class CbusPrmDACNoTemp : CBUSHParameter
    {
        public int Mask;

        public CbusPrmDACNoTemp(CBUSParams id, CBUSFunctionalBlock fb, int ch, int mask) : base(id, fb, ch)
        {
            Mask = mask;
        }

        protected override int ToCode(int value)
        {
            return value & Mask;
        }
    }
}
