using melvania.lib.Gen;

namespace melvania.sc.SurphBridge
{
    // The device on/off hook of the USB hot-plug watcher.
    public static partial class ScannerEnv
    {
        /// <summary>
        /// The scanner device came on or went off: off makes the next Init wake the modules again.
        /// </summary>
        public static void OnDev(object sender, bool on)
        {
            Env.WriteLine("Scanner device {0}", on ? "on" : "off");
            if (!on)
                ScannerLibBase.ScannerOff();
            else if (Modules != null)
                ScannerLibBase.Init();
        }
    }
}
