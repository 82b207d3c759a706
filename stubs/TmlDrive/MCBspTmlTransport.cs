// Stand-in for the TML drive serial port behind the BY module's McBSP: bytes written are read back (loopback), no drive attached.
using System.Collections.Generic;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public class MCBspTmlTransport : ITmlTransport
    {
        private readonly Queue<byte> m_Line = new Queue<byte>();
        private readonly int m_Port;

        public MCBspTmlTransport(IMCBspModule module, int port)
        {
            m_Port = port;
        }

        public byte Data { get; private set; }
        public string Id => "TML" + m_Port;
        public int DebugMode { get; set; }
        public bool DetailedLog { get; set; }

        public void Write(byte x) { m_Line.Enqueue(x); }

        public bool Read()
        {
            if (m_Line.Count == 0) return false;
            Data = m_Line.Dequeue();
            return true;
        }

        public bool Open() { return true; }
        public void Close() { m_Line.Clear(); }
        public void Clear() { m_Line.Clear(); }
    }
}
