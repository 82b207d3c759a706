namespace melvania.sc.ScanLib
{
    /// <summary>
    /// An IF amplifier gain of Bits bits; Suffix tells the LF gain ("_LF") from the main one.
    /// </summary>
    public abstract class FBIFGain : CBUSFunctionalBlock
    {
        public const int PRM_GAIN = 1;
        public readonly int Bits;
        public readonly string Suffix;

        protected FBIFGain(CBUSStation st, int bits, string suffix) : base(st)
        {
            Bits = bits;
            Suffix = suffix;
        }

        public override string Id
        {
            get { return base.Id + Suffix; }
        }

        /// <summary>
        /// The gain code, held to the amplifier's bits; without a channel it is the gain parameter.
        /// </summary>
        public class CbusPrmAMP : CBUSHParameter
        {
            public CbusPrmAMP(CBUSParams id, FBIFGain fb) : this(id, fb, PRM_GAIN)
            {
            }

            public CbusPrmAMP(CBUSParams id, FBIFGain fb, int ch) : base(id, fb, ch)
            {
            }

            protected override int ToCode(int value)
            {
                return Clamp(value, (1 << ((FBIFGain)FB).Bits) - 1);
            }
        }
    }
}
