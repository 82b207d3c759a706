using melvania.lib.HWEnv;
using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Encoder channel of the BY Xilinx counters. In emulation it counts the DSP simulator's motor
    /// of its channel (0 mirror, others pan), looked up on every read since each DSP init makes a new simulator.
    /// </summary>
    public class XilBYEncoderAxis : EncoderSim, IEncoderSF
    {
        public XilBYEncoderAxis(CommonEncoderParameters par) : base(par)
        {
        }

        protected override MotorModel Model
        {
            get
            {
                if (!HWDebugging.EmulationMode)
                    return XilEncoderCounters.Channel(m_Par.CommunicationModule, m_Par.Channel);
                var c = ModuleManager.Instance?.Fblocks[FBRole.DspController] as FBDspController;
                if (c == null) return null;
                return m_Par.Channel == 0 ? c.MirrorSim : c.AzimuthSim;
            }
        }
    }
}
