using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The crystal (main clock) generator of a converter board.
    /// </summary>
    public class FBMainGenerator : FunctionalBlock
    {
        public readonly IMCBspModule Digital;
        public readonly double Fcrystal;
        public readonly string ModuleName;

        public FBMainGenerator(IMCBspModule digital, double fcrystal, string moduleName)
        {
            Digital = digital;
            Fcrystal = fcrystal;
            ModuleName = moduleName;
        }

        public FBMainGenerator(IMCBspModule digital, double fcrystal, ModuleBase module)
            : this(digital, fcrystal, module?.Name)
        {
        }
    }
}
