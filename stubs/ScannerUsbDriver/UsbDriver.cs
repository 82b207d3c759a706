// Stand-in for the scanner's USB driver (device enumeration, control and pipe transfers, EMB words, McBSP SPI words).
// No scanner is attached: nothing is found or opened, transfers to the board fail. In emulation the EMB and
// SPI words written are kept and read back, as the emulated board's registers.
using System.Collections.Generic;
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    public class UsbDriver
    {
        private readonly Dictionary<int, uint> m_emb = new Dictionary<int, uint>();
        private readonly Dictionary<int, ushort> m_spi = new Dictionary<int, ushort>();

        public bool Connected
        {
            get { return false; }
        }

        public uint Errors
        {
            get { return 0; }
        }

        public static int DeviceCount()
        {
            return 0;
        }

        public bool Open(int id)
        {
            return false;
        }

        public void SetXferSize(int pipe, int size)
        {
        }

        public bool WritePipe(byte pipe, byte[] buffer, int length, out int written)
        {
            written = 0;
            return false;
        }

        public bool ReadPipe(byte pipe, byte[] buffer, out int read)
        {
            read = 0;
            return false;
        }

        public bool ControlWrite(byte request, int value, int index, uint length, byte[] buffer)
        {
            return false;
        }

        public bool ControlWriteX(byte request, int value, int index, uint length, byte[] buffer)
        {
            return false;
        }

        public bool ControlRead(byte request, int value, int index, uint length, byte[] buffer)
        {
            return false;
        }

        public uint ReadEmb(int n)
        {
            lock (m_emb)
                return m_emb.TryGetValue(n, out uint v) ? v : 0;
        }

        public bool WriteEmb(int n, uint value)
        {
            if (!HWDebugging.EmulationMode)
                return false;
            lock (m_emb)
                m_emb[n] = value;
            return true;
        }

        public ushort SpiRead(int addr)
        {
            lock (m_spi)
                return m_spi.TryGetValue(addr, out ushort v) ? v : (ushort)0;
        }

        public bool SpiWrite(int addr, ushort data)
        {
            if (!HWDebugging.EmulationMode)
                return false;
            lock (m_spi)
                m_spi[addr] = data;
            return true;
        }
    }
}
