using melvania.lib.HWEnv;
using melvania.sc.HWCore;
using melvania.sc.ScanStreaming;

namespace melvania.sc.ScanLib
{
    // Needs the communication module (H4) and the USB ISO source stand-in.
    public partial class OperationModeManager
    {
        StreamScanHelper m_helper;

        /// <summary>
        /// The device stream of the communication module.
        /// </summary>
        public StreamScanHelper Helper
        {
            get { return m_helper ?? (m_helper = new UsbIsoStreamHelper()); }
        }

        public TimeStamp PrepareForScan()
        {
            if (HWDebugging.EmulationMode)
            {
                HWEnv.WriteLine("PrepareForScan");
                return TimeStamp.Zero;
            }
            var cm = Modules.GetCommunicationModule();
            return ((cm.m_digital as ModuleBase) ?? cm.parent).PrepareForScan();
        }

        /// <summary>
        /// Resets the converter before the pass set by SetPassIdx streams.
        /// </summary>
        public TimeStamp PrepareForScanStart()
        {
            HWEnv.WriteLine("PrepareForScanStart pass {0}", m_passIdx);
            if (HWDebugging.EmulationMode)
                return TimeStamp.Zero;
            var lvds = Modules.GetCommunicationModule().m_digital.LVDS;
            return lvds != null ? lvds.PrepareForScan() : TimeStamp.Zero;
        }
    }
}
