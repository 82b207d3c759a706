// Stand-in for the encoder counter block of the BY Xilinx (read over SPI on a real scanner): no device here, so each channel is a motor at rest.
using System.Collections.Generic;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public static class XilEncoderCounters
    {
        private static readonly Dictionary<KeyValuePair<IMCBspModule, int>, MotorModel> Counters = new Dictionary<KeyValuePair<IMCBspModule, int>, MotorModel>();

        public static MotorModel Channel(IMCBspModule module, int channel)
        {
            lock (Counters)
            {
                var key = new KeyValuePair<IMCBspModule, int>(module, channel);
                MotorModel m;
                if (!Counters.TryGetValue(key, out m))
                    Counters[key] = m = new MotorModel();
                return m;
            }
        }
    }
}
