// Stand-in for the serial link from the BY module to the DSP motor controller (not used in emulation, where FBDspController talks to DspControllerSim).
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public class DspTransport
    {
        public readonly IMCBspModule Module;
        public int Divider;
        public bool NineBitMode;

        public DspTransport(IMCBspModule module)
        {
            Module = module;
        }

        public void SetDivider(int divider)
        {
            Divider = divider;
        }

        public void Set9BitMode(bool on)
        {
            NineBitMode = on;
        }
    }
}
