using melvania.sc.SurphBridge;

namespace melvania.sc.ScanLib
{
    // Needs CBUSMapper (H3), the ordered builder list of the loaded calibration file (H2) and the laser types (H6).
    public partial class ModuleManagerBuilder
    {
        /// <summary>
        /// ScannerEnv.Modules is the manager under construction while the builders run, as they
        /// read it.
        /// </summary>
        public ModuleManager InstantiateModules(CBUSMapper map)
        {
            ScannerEnv.Modules = Manager;
            ModuleManager mm = InstantiateModules(map, ScannerEnv.PrvContent.ModuleBuilders());
            FBlockCollection fb = mm.Fblocks;
            fb.AddFunctionalBlock(FBRole.Laser, new FBLaserAggregateNoShutter(fb[FBRole.FBLaser] as ILaser, fb[FBRole.FBLaserShutter] as IShutter,
                (fb[FBRole.FBAPD_Shutter] ?? fb[FBRole.Shutter]) as IShutter, fb[FBRole.LSFTYBuilder] as FBLaserSafetyNoDeflection));
            return mm;
        }
    }
}
