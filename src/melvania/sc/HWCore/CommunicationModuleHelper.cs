using System;
using System.IO;
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    public static class CommunicationModuleHelper
    {
        /// <summary>
        /// Called when an ISO data stream starts and stops (set by the scan that streams).
        /// </summary>
        public static Action OnIsoStartCall;
        public static Action OnIsoStopCall;

        /// <summary>
        /// Reads a microcode image shipped beside the program; null when there is none.
        /// </summary>
        public static byte[] ReadCodeResource(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (!File.Exists(path))
            {
                HWEnv.WriteErrorLine("Microcode {0} not found", path);
                return null;
            }
            return File.ReadAllBytes(path);
        }
    }
}
