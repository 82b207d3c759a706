// Stand-in for the CBUS bus hardware (the frame transfer below CBUSStation): keeps each station's parameter registers in memory.
using System.Collections.Generic;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// Every 8-bit address answers: WPRM stores P1 under P0, RPRM returns it (0 when never written),
    /// RDAT returns 0 (no sensors here), other commands are acknowledged. Other addresses get no answer.
    /// </summary>
    public static class CBUSBus
    {
        public const int MaxAddress = 0xFF;
        private static readonly Dictionary<int, Dictionary<int, int>> m_Prm = new Dictionary<int, Dictionary<int, int>>();

        public static bool Transfer(int adr, int cmd, int p0, int p1, out int reply)
        {
            reply = 0;
            if (adr < 0 || adr > MaxAddress)
                return false;
            lock (m_Prm)
            {
                Dictionary<int, int> prm;
                if (!m_Prm.TryGetValue(adr, out prm))
                    m_Prm[adr] = prm = new Dictionary<int, int>();
                if (cmd == (int)CBUS_CMD.WPRM)
                    prm[p0] = p1;
                else if (cmd == (int)CBUS_CMD.RPRM)
                    prm.TryGetValue(p0, out reply);
            }
            return true;
        }
    }
}
