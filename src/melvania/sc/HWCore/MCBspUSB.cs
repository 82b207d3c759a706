using System.Collections.Generic;
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The McBSP SPI port of a BY module, reached through the USB driver.
    /// </summary>
    public class MCBspUSB : IMCBSPHelper
    {
        private readonly IEMB m_emb;
        private readonly SortedDictionary<int, ushort> m_written = new SortedDictionary<int, ushort>();

        public MCBspUSB(IEMB emb)
        {
            m_emb = emb;
        }

        public ushort SpiRead(int addr)
        {
            ushort v = USBDevice.Instance.USB.SpiRead(addr);
            if (HWDebugging.Trace.SPItrace)
                HWEnv.WriteLine("SPI 0x{0:X2} -> 0x{1:X4}", addr, v);
            return v;
        }

        public bool SpiWrite(int addr, int data)
        {
            if (HWDebugging.Trace.SPItrace)
                HWEnv.WriteLine("SPI 0x{0:X2} <- 0x{1:X4}", addr, data);
            lock (m_written)
                m_written[addr] = (ushort)data;
            return USBDevice.Instance.USB.SpiWrite(addr, (ushort)data);
        }

        /// <summary>
        /// Logs every address written so far with its last written and its read-back value.
        /// </summary>
        public void DumpReg()
        {
            lock (m_written)
                foreach (var kv in m_written)
                    HWEnv.Log.WriteLine("SPI 0x{0:X2}: written 0x{1:X4} read 0x{2:X4}", kv.Key, kv.Value, USBDevice.Instance.USB.SpiRead(kv.Key));
        }
    }
}
