using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The scanner's USB connection. Instance always exists; Ready tells whether a scanner is
    /// connected.
    /// </summary>
    public class USBDevice
    {
        public static readonly USBDevice Instance = new USBDevice();

        public static bool EmulationMode = HWDebugging.EmulationMode;

        public readonly UsbDriver USB = new UsbDriver();

        public bool Ready
        {
            get { return USB.Connected; }
        }

        /// <summary>
        /// Opens the scanner with the given id (0 = any scanner found).
        /// </summary>
        public static bool OpenScanner(int id)
        {
            bool ok = Instance.USB.Open(id);
            HWEnv.WriteLine("OpenScanner({0}) {1}", id, ok ? "opened" : "failed");
            return ok;
        }

        public static bool IsScannerPresent()
        {
            return UsbDriver.DeviceCount() > 0;
        }
    }
}
