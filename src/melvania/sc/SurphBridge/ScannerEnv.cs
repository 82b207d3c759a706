using System.IO;

using melvania.lib.Gen;
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Scanner-wide state: the loaded calibration (RPR) content, the log writer, the modules and operation modes.
    /// </summary>
    public static class ScannerEnv
    {
        public static ModuleManager Modules { get; set; }

        public static CBUSMapper CBUSMap { get; set; }

        public static OperationModeManager OpModes { get; set; }

        public static RelPrvContent PrvContent { get; private set; }

        public static TextWriter Log { get; set; }

        public static bool ScannerParametersAvailable => PrvContent != null;

        /// <summary>
        /// The RPR's default configuration.
        /// </summary>
        public static string Config => PrvContent?.Config;

        public static string DefaultConfigName => PrvContent?.Config;

        /// <summary>
        /// False (content unchanged) when the checksum does not match; throws on a file that is not XML.
        /// </summary>
        public static bool SetPrvContent(byte[] data)
        {
            RelPrvContent c = RelPrvContent.Parse(data);
            if (c == null)
                return false;
            PrvContent = c;
            Log?.WriteLine("RPR loaded: scanner {0}, sequence {1}, configuration {2}", c.ScannerID(), c.Sequence(), c.Config);
            return true;
        }

        public static void ResetPrv()
        {
            PrvContent = null;
        }

        /// <summary>
        /// The loaded content carries a sequence number.
        /// </summary>
        public static bool VerifyRprSequence()
        {
            return PrvContent != null && PrvContent.Sequence() >= 0;
        }

        public static string GetVersion()
        {
            return typeof(ScannerEnv).Assembly.GetName().Version.ToString();
        }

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
