/*
 * Block on a CBUS station, built with a ModulationFilterMode whose only value is Custom.
 */
namespace melvania.sc.ScanLib
{
    public enum ModulationFilterMode
    {
        Custom
    }

    public class FBModulation : CBUSFunctionalBlock
    {
        public FBModulation(CBUSStation st, ModulationFilterMode mode) : base(st)
        {
        }
    }
}
