using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The block of the module that links the scanner to the host (the BY board).
    /// </summary>
    public class FBCommunicationModule : FunctionalBlock
    {
        public IMCBspModule m_digital;
        public ModuleBase parent;

        public FBCommunicationModule(IMCBspModule digital, ModuleBase parent)
        {
            m_digital = digital;
            this.parent = parent;
        }

        public bool SupportsDspMotor
        {
            get { return m_digital is BY7YModuleBase; }
        }

        public string ScannerId
        {
            get { return BYUSB0.ScannerIdN.ToString(); }
        }
    }
}
