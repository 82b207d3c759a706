namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A DAC set with its raw code. TableLo..TableHi are the station's parameter registers of the
    /// temperature table the station firmware corrects this DAC with (none when both are 0).
    /// </summary>
    public class CbusPrmDACNoConvert : CBUSHParameter
    {
        public int TableLo;
        public int TableHi;

        public CbusPrmDACNoConvert(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }

        public CbusPrmDACNoConvert(CBUSParams id, CBUSFunctionalBlock fb, int ch, int lo, int hi) : base(id, fb, ch)
        {
            TableLo = lo;
            TableHi = hi;
        }
    }
}
