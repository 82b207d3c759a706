/*
 * A 6-bit IF gain; the one-argument constructor uses an empty suffix.
 */
namespace melvania.sc.ScanLib
{
    public class FBGain_6b : FBIFGain
    {
        public FBGain_6b(CBUSStation st) : this(st, "")
        {
        }

        public FBGain_6b(CBUSStation st, string suffix) : base(st, 6, suffix)
        {
        }
    }
}
