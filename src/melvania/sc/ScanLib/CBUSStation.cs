using System;

using melvania.lib.HWEnv;
using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A processor on the CBUS. Each call is one frame (address, command, P0, P1) sent to the
    /// station's address; a station that does not answer raises an ApplicationException.
    /// </summary>
    public class CBUSStation : CBUSStationBase
    {
        public CBUSModule Module;
        public string StationName;
        public int StationAddress = -1;
        public int FIRMWARE_VER;
        public int FIRMWARE_CSM;
        public int Diag;

        public CBUSStation(CBUSModule module)
        {
            Module = module;
        }

        public void SendCmd(string tag, CBUS_CMD cmd, int p0, int p1)
        {
            Frame(tag, cmd, p0, p1);
        }

        /// <summary>Data (measurement) register idx.</summary>
        public int RDAT(int idx)
        {
            return Frame("RDAT", CBUS_CMD.RDAT, idx, 0);
        }

        /// <summary>Parameter (set point) register idx.</summary>
        public int RPRM(int idx)
        {
            return Frame("RPRM", CBUS_CMD.RPRM, idx, 0);
        }

        public void WPRM(int idx, int value)
        {
            Frame("WPRM", CBUS_CMD.WPRM, idx, value);
        }

        protected int Frame(string tag, CBUS_CMD cmd, int p0, int p1)
        {
            int reply;
            if (HWDebugging.Trace.CBUSTrace)
                HWEnv.WriteLine("CBUS {0}@{1} {2} {3} P0={4} P1={5}", StationName, StationAddress, tag, cmd, p0, p1);
            if (!CBUSBus.Transfer(StationAddress, (int)cmd, p0, p1, out reply))
                throw new ApplicationException(string.Format("CBUS station {0} (address {1}) does not answer {2} {3}",
                    StationName, StationAddress, tag, cmd));
            return reply;
        }
    }
}
