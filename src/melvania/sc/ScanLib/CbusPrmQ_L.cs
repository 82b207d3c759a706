namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The Q-switch level DAC of a laser driver, with its temperature table.
    /// </summary>
    public class CbusPrmQ_L : CbusPrmDACNoConvert
    {
        public CbusPrmQ_L(CBUSParams id, CBUSFunctionalBlock laser, int ch, int lo, int hi) : base(id, laser, ch, lo, hi)
        {
        }
    }
}
