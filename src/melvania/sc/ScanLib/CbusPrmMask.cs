namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A field of Bits bits at position Index * Bits in the station's mode register (parameter
    /// MaskRegister); the other fields keep their values.
    /// </summary>
    public class CbusPrmMask : CBUSHParameter
    {
        public const int MaskRegister = 0;
        public int Index;
        public int Bits;

        public CbusPrmMask(CBUSParams id, CBUSFunctionalBlock fb, int index, int bits) : base(id, fb, MaskRegister)
        {
            Index = index;
            Bits = bits;
        }

        public override void SoftSet(int value)
        {
            Value = value;
            int shift = Index * Bits;
            int mask = ((1 << Bits) - 1) << shift;
            int reg = FB.Station.RPRM(Channel);
            FB.Station.WPRM(Channel, (reg & ~mask) | ((value << shift) & mask));
        }
    }
}
