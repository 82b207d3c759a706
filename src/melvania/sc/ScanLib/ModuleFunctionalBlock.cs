using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A functional block that lives on a hardware module.
    /// </summary>
    public class ModuleFunctionalBlock : FunctionalBlock
    {
        public ModuleBase Module;

        public ModuleFunctionalBlock(ModuleBase m)
        {
            Module = m;
        }
    }
}
