namespace melvania.sc.ScanLib
{
    /// <summary>
    /// An RF attenuator set in its steps (6 bits).
    /// </summary>
    public class CbusPrmRFA : CBUSHParameter
    {
        public CbusPrmRFA(CBUSParams id, CBUSFunctionalBlock fb, int ch) : base(id, fb, ch)
        {
        }

        protected override int ToCode(int value)
        {
            return Clamp(value, 0x3F);
        }
    }
}
