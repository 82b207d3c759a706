namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A 16-bit converter code, held to the converter's range.
    /// </summary>
    public class CbusPrmE16 : CBUSHParameter
    {
        public CbusPrmE16(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }

        protected override int ToCode(int value)
        {
            return Clamp(value, 0xFFFF);
        }
    }
}
