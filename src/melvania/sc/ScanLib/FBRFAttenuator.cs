/*
 * Block on a CBUS station that keeps a fixed Index given at construction.
 */
namespace melvania.sc.ScanLib
{
    public class FBRFAttenuator : CBUSFunctionalBlock
    {
        public readonly int Index;

        public FBRFAttenuator(CBUSStation st, int index) : base(st)
        {
            Index = index;
        }
    }
}
