/*
 * Connects the generic scanner module manager to this deflection unit. The laser block is read
 * from the functional-block table, and a laser-safety block is built for each station. Scanner
 * parameters from the base class are extended with axis speed limits. The interface's axis getters
 * are forwarded explicitly to the base implementations.
 */
namespace melvania.sc.Deflection
{
    using melvania.lib.Interfaces;
    using melvania.lib.RelPRV;
    using melvania.lib.HWEnv;

    using melvania.sc.ScanLib;

    using norlania.lib.math.scan;

    public class DeflectionModuleManager : ModuleManager, IDeflectionModuleManager
    {
        #region appear in IScanModuleManager.cs

        public override ILaserAggregate GetlaserAggregate()
        {
            return (ILaserAggregate)Fblocks[FBRole.Laser];
        }
        #endregion appear in IScanModuleManager.cs
        public override FunctionalBlock CreateFBLaserSafety(CBUSStation qs)
        {
            return new FBLaserSafety(qs);
        }

        /// <summary>
        /// Speed limits are copied only when the axis exists. With no mirror axis, the vertical
        /// limits keep whatever the base call set; likewise for the horizontal limits without a pan
        /// axis.
        /// </summary>
        public override GlobalScannerData SetScannerParams(RelPrvContent _prv)
        {
            var rv = base.SetScannerParams(_prv);

            var mra = GetMirrorAxis();
            var pna = GetPanAxis();

            if (mra != null)
            {
                rv.MinVSpeed = mra.GetMinimumSpeed();
                rv.MaxVSpeed = mra.GetMaximumSpeed();
            }

            if (pna != null)
            {
                rv.MinHSpeed = pna.GetMinimumSpeed();
                rv.MaxHSpeed = pna.GetMaximumSpeed();
            }

            return rv;
        }

        IMirrorAxis IDeflectionModuleManager.GetMirrorAxis()
        {
            return base.GetMirrorAxis();
        }

        IAzimuthAxis IDeflectionModuleManager.GetPanAxis()
        {
            return base.GetPanAxis();
        }
    }
}
