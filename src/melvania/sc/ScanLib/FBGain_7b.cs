/*
 * A 7-bit IF gain; the one-argument constructor uses an empty suffix.
 */
namespace melvania.sc.ScanLib
{
    public class FBGain_7b : FBIFGain
    {
        public FBGain_7b(CBUSStation st) : this(st, "")
        {
        }

        public FBGain_7b(CBUSStation st, string suffix) : base(st, 7, suffix)
        {
        }
    }
}
