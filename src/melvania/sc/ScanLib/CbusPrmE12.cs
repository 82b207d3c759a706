namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A 12-bit converter code, held to the converter's range.
    /// </summary>
    public class CbusPrmE12 : CBUSHParameter
    {
        public CbusPrmE12(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }

        protected override int ToCode(int value)
        {
            return Clamp(value, 0xFFF);
        }
    }
}
