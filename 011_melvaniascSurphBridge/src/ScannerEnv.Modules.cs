using melvania.sc.ScanLib;

namespace melvania.sc.SurphBridge
{
    // The scanner's modules and operation modes.
    public static partial class ScannerEnv
    {
        public static ModuleManager Modules { get; set; }

        public static CBUSMapper CBUSMap { get; set; }

        public static OperationModeManager OpModes { get; set; }

        public static string GetVersion()
        {
            return typeof(ScannerEnv).Assembly.GetName().Version.ToString();
        }
    }
}
