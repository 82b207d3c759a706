using System.IO;

using melvania.lib.RelPRV;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Scanner-wide state: the loaded calibration (RPR) content and the log writer.
    /// </summary>
    public static partial class ScannerEnv
    {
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
    }
}
