// Stand-in for the DSP controller's register protocol and firmware loader over DspTransport: a register file in memory, no device behind it.
namespace melvania.sc.Deflection
{
    public class DspProtocol
    {
        private readonly DspTransport m_Tr;
        private readonly int[] m_Regs = new int[256];
        public string Firmware;

        public DspProtocol(DspTransport tr)
        {
            m_Tr = tr;
        }

        public void AutoBaud()
        {
        }

        public void LoadFromResource(string name)
        {
            Firmware = name;
        }

        public void WriteRegister(int addr, int val)
        {
            m_Regs[addr] = val;
        }

        public void WriteRegisterNoAnswer(int addr, int val)
        {
            m_Regs[addr] = val;
        }

        public int ReadRegister(int addr)
        {
            return m_Regs[addr];
        }
    }
}
