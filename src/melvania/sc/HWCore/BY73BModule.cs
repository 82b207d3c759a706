/*
 * A BY7Y module variant that differs from its base only in its microcode file name and register
 * map.
 */
namespace melvania.sc.HWCore
{
    public class BY73BModule : BY7YModuleBase
    {
        public BY73BModule(BY73Version _ver, int _MaintCode) : base(_ver, _MaintCode)
        {
        }

        protected override string GetXilMicroCodeName()
        {
            return "BY73B_" + MBoardVer + ".xil";
        }

        protected override void CreateMCBspRegisters()
        {
            // Four ASTRM stream registers and no AROTH registers.
            m_Registers = new MCBspRegistersBY(this, "MCBspRegisters", 4, false);
        }
    }
}
