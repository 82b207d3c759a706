using melvania.sc.ScanLib;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// The running scanner's modules and operation modes. Modules is the manager the builders
    /// fill, also while they run.
    /// </summary>
    public static class Scan
    {
        public static ModuleManager Modules
        {
            get { return ModuleManager.Instance; }
        }

        public static OperationModeManager OpModes
        {
            get { return ScannerEnv.OpModes; }
        }
    }
}
