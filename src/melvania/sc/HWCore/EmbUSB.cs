/*
 * Reads and writes EMB words through the shared USBDevice instance, and traces each access when
 * EMB tracing is on. Reads return whatever the driver gives, while a failed write raises a
 * diagnostic message only outside emulation mode.
 */
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The EMB words of the scanner's USB controller, read and written through the USB driver.
    /// </summary>
    public class EmbUSB : IEMB
    {
        public USBDevice USBAsync
        {
            get { return USBDevice.Instance; }
        }

        public uint Errors
        {
            get { return USBAsync.USB.Errors; }
        }

        public bool Ready
        {
            get { return USBAsync.Ready; }
        }

        public uint this[EMB n]
        {
            get
            {
                uint v = USBAsync.USB.ReadEmb((int)n);
                if (HWDebugging.Trace.EMBtrace)
                    HWEnv.WriteLine("EMB {0} -> 0x{1:X}", n, v);
                return v;
            }
            set
            {
                if (HWDebugging.Trace.EMBtrace)
                    HWEnv.WriteLine("EMB {0} <- 0x{1:X}", n, value);
                // The write is still attempted in emulation mode; only the failure report is left
                // out there.
                if (!USBAsync.USB.WriteEmb((int)n, value) && !HWDebugging.EmulationMode)
                    HWDebugging.DiagnosticMessage(string.Format("EMB write {0} failed", n));
            }
        }
    }
}
