/*
 * Provides the shared setup for Contr_x modules, plus an interface exposing four read-only HV
 * correction values. CreateStations takes stations S3DO0, S3DO1 and S3DC in that order and builds
 * the APD shutter, the laser shutter and the subclass-supplied temperature sensors. Each shutter
 * method registers its CBUS station even when it adds no block.
 */
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;
using melvania.sc.HWCore;
using melvania.lib.HWEnv;

namespace melvania.sc.InitModules
{
  public interface IHVCorrectionParams
  {
    int HV_V0 { get; }
    double HV_A { get; }
    double HV_B { get; }
    double HV_T0 { get; }
  }

  public abstract class Contr_x : CBUSModuleBuilder
  {
    protected abstract void CreateCxTempSensors(IStationDescription proc);

    public Contr_x(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }

    protected void CreateAPDShutter(IStationDescription sect)
    {
      CBUSStation station = AddCBUS_Station(sect);

      IFBDescription fbd = sect.GetFBDescription("FBShutter");
      
      // A missing description still creates the APD shutter; only an explicitly disabled one omits
      // it.
      if (fbd == null || fbd.Enabled)
          {
              FunctionalBlock fb = new FB_APD_Shutter(station);
              FBRole fbr = FBRole.FBAPD_Shutter;
              manager.Fblocks.AddFunctionalBlock(fbr, fb);
          }
    }

    protected void CreateLaserShutter(IStationDescription sect)
    {
      CBUSStation station = AddCBUS_Station(sect);

      IFBDescription fbd = sect.GetFBDescription("FBShutter");
      
      // Unlike the APD shutter, a missing description means no block, and a disabled one is
      // registered with FBlockEnabled false.
      if (fbd != null)
      {
        FunctionalBlock fb = new FB_LaserShutter(station);
        fb.FBlockEnabled = fbd.Enabled;
        FBRole fbr = FBRole.FBLaserShutter;
        manager.Fblocks.AddFunctionalBlock(fbr, fb);
      }
    }

    protected override void CreateStations(IProcessorDescr proc)
    {
      this.CreateAPDShutter(proc.GetStation("S3DO0"));
      this.CreateLaserShutter(proc.GetStation("S3DO1"));
      this.CreateCxTempSensors(proc.GetStation("S3DC"));
    }
  }
}
