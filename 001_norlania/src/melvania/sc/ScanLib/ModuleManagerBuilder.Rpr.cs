using melvania.sc.SurphBridge;

namespace melvania.sc.ScanLib
{
    // Needs CBUSMapper (H3) and the ordered builder list of the loaded calibration file (H2).
    public partial class ModuleManagerBuilder
    {
        /// <summary>
        /// ScannerEnv.Modules is the manager under construction while the builders run, as they
        /// read it.
        /// </summary>
        public ModuleManager InstantiateModules(CBUSMapper map)
        {
            ScannerEnv.Modules = Manager;
            return InstantiateModules(map, ScannerEnv.PrvContent.ModuleBuilders());
        }
    }
}
