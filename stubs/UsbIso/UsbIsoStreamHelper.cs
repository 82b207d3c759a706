// Stand-in for the scanner's USB isochronous data stream (no ISO transfer here): Start and Stop
// start and stop the communication module's stream; no packets come, Stop sends the end of stream.
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.sc.ScanStreaming
{
    public class UsbIsoStreamHelper : StreamScanHelper
    {
        static BYModule Device()
        {
            var cm = ModuleManager.Instance != null ? ModuleManager.Instance.GetCommunicationModule() : null;
            return cm != null ? cm.m_digital as BYModule : null;
        }

        public override void Start()
        {
            var d = Device();
            if (d != null)
                d.StartDataStream();
        }

        public override void Stop()
        {
            var d = Device();
            if (d != null)
                d.StopDataStream();
            OutputPin.DeliverEndOfStream();
        }
    }
}
