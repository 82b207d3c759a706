using melvania.lib.HWEnv;
using melvania.sc.ScanLib;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Checks the temperatures read before a scan and stops the scan of its starter on overheat.
    /// </summary>
    public class OverheatMonitor
    {
        readonly ScanStarterBase m_starter;

        public OverheatMonitor(ScanStarterBase starter)
        {
            m_starter = starter;
        }

        public bool CheckAndNotify(double[] t)
        {
            if (!Overheat.Check(t))
                return false;
            var e = new OverheatException(t);
            HWEnv.WriteErrorLine("{0}: {1} (limit {2:F1})", e.Message, string.Join(", ", e.Temperature), e.CriticalTemperature);
            return true;
        }

        public void Signal()
        {
            m_starter.SetStopRequest();
        }
    }
}
