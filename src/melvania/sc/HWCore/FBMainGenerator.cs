using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The crystal (main clock) generator of a converter board.
    /// </summary>
    public class FBMainGenerator : FunctionalBlock
    {
        public FBMainGenerator(IMCBspModule digital, double fcrystal, string moduleName)
        {
        }

        public FBMainGenerator(IMCBspModule digital, double fcrystal, ModuleBase module)
            : this(digital, fcrystal, module?.Name)
        {
        }
    }
}
