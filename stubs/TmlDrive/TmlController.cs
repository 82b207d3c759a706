// Stand-in for a TML motor drive: keeps the commanded CPOS/CSPD/CACC and, on Upd, reports them as reached (APOS, ASPD).
using melvania.lib.HWEnv;

namespace melvania.sc.Deflection
{
    public class TmlController : ITmlController
    {
        private bool m_Position, m_Relative, m_On;

        public bool EmulationMode { get; set; }
        public bool DetailedLog { get; set; }
        public bool Blocked { get; private set; }
        public void Unblock() { Blocked = false; }
        public string Id => RoleName + "@" + TmlPort;
        public ITmlTransport Ts { get; set; }
        public int TmlPort { get; set; }
        public int TmlAxis { get; set; }
        public string RoleName { get; set; }
        public double VelocityFactor { get; set; } = 1;

        public void Setup(TmlSetup[] p)
        {
            foreach (var s in p)
                if (DetailedLog) HWEnv.WriteLine("TML {0}: {1} = {2}", Id, s.Param, s.Value);
        }

        public void Open() { Ts?.Open(); }
        public bool Sync() { return true; }
        public void EmergencyStop() { Stp(); Blocked = true; }

        public int APOS { get; private set; }
        public double ASPD { get; private set; }
        public int IA => 0;
        public int IB => 0;
        public int IC => 0;
        public int IQ => 0;
        public int UAREF => 0;
        public int UBREF => 0;
        public int UCREF => 0;
        public int UQREF => 0;
        public int SPDERR => 0;
        public int POSERR => 0;
        public int IMAXPROT => 0;
        public int THETA => 0;
        public int ELPOS => 0;
        public int CAPPOS => 0;
        public int MSR => 0;
        public int MER => 0;
        public int SRL => (m_On ? 1 << 15 : 0) | (ASPD == 0 ? 1 << 10 : 0);
        public int SRH => 0;
        public int MCR => 0;

        public double CSPD { get; set; }
        public double CACC { get; set; }
        public int CPOS { get; set; }
        public int PCR { get; set; }
        public int REFTST { get; set; }
        public int RINCTST { get; set; }

        public void Upd()
        {
            if (!m_Position)
            {
                ASPD = CSPD;
                return;
            }
            APOS = m_Relative ? APOS + CPOS : CPOS;
            ASPD = 0;
        }

        public void ModeSp1() { m_Position = false; }
        public void ModePp1() { m_Position = true; m_Relative = false; }
        public void ModeTt() { m_Position = false; }
        public void Cpr() { m_Relative = true; }
        public void Tum0() { }
        public void Stp() { ASPD = 0; }
        public void AxisOn() { m_On = true; }
        public void AxisOff() { m_On = false; ASPD = 0; }
        public void Reset() { ASPD = 0; m_On = false; }
        public void FaultR() { Blocked = false; }
    }
}
