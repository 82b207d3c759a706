using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Builds the module set into a DeflectionModuleManager.
    /// </summary>
    public class DeflectionModuleManagerBuilder : ModuleManagerBuilder
    {
        public DeflectionModuleManagerBuilder() : base(new DeflectionModuleManager())
        {
        }
    }
}
