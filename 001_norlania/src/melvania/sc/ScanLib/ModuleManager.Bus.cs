using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using norlania.lib.math.scan;

namespace melvania.sc.ScanLib
{
    // The members that need the bus, device and calibration types (H2, H3, H4, H6).
    public partial class ModuleManager
    {
        public TSManager m_TSManager = new TSManager();

        public FBCommunicationModule GetCommunicationModule()
        {
            return Fblocks[FBRole.CommunicationModule] as FBCommunicationModule;
        }

        public virtual ILaserAggregate GetlaserAggregate()
        {
            return Fblocks[FBRole.Laser] as ILaserAggregate;
        }

        public virtual FunctionalBlock CreateFBLaserSafety(CBUSStation qs)
        {
            return new FBLaserSafetyNoDeflection(qs);
        }

        public virtual GlobalScannerData SetScannerParams(RelPrvContent _prv)
        {
            var rv = new GlobalScannerData();
            rv.ScannerId = _prv.ScannerID().ToString();
            return rv;
        }

        public IFan GetMotorFan()
        {
            return Fblocks[FBRole.MotorFan] as IFan;
        }

        public IFan GetOpticalFan()
        {
            return Fblocks[FBRole.OpticalFan] as IFan;
        }
    }
}
