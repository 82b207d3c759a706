/*
 * A BY7Y module variant that picks the BY76A microcode file and builds its own register map.
 */
namespace melvania.sc.HWCore
{
    public class BY76AModule : BY7YModuleBase
    {
        public BY76AModule(BY73Version _ver, int _MaintCode) : base(_ver, _MaintCode)
        {
        }

        protected override string GetXilMicroCodeName()
        {
            return "BY76A_" + MBoardVer + ".xil";
        }

        protected override void CreateMCBspRegisters()
        {
            // Four ASTRM stream registers; AROTH registers are not built.
            m_Registers = new MCBspRegistersBY(this, "MCBspRegisters", 4, false);
        }
    }
}
