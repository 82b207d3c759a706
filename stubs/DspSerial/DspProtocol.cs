// Stand-in for the DSP controller's register protocol and firmware loader over DspTransport: a register file in memory, no device behind it.
namespace melvania.sc.Deflection
{
    public class DspProtocol
    {
        private readonly int[] m_Regs = new int[256];

        public DspProtocol(DspTransport tr)
        {
        }

        public void AutoBaud()
        {
        }

        public void LoadFromResource(string name)
        {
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
