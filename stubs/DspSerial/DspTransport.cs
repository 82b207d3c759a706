// Stand-in for the serial link from the BY module to the DSP motor controller (not used in emulation, where FBDspController talks to DspControllerSim).
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public class DspTransport
    {
        public DspTransport(IMCBspModule module)
        {
        }

        public void SetDivider(int divider)
        {
        }

        public void Set9BitMode(bool on)
        {
        }
    }
}
