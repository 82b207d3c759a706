namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A 16-bit converter set with the value as it is.
    /// </summary>
    public class CbusPrmE16NoConvert : CBUSHParameter
    {
        public CbusPrmE16NoConvert(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }
    }
}
