/*
 * Supplies two cross-module builders that override hooks of their base classes. Cross_Module_2
 * accepts four BX61 IDs and creates an FB_LaserShutterSol shutter. Cross_Module_BX58 accepts two
 * BX58 IDs, creates an FB_LaserShutterStepper shutter and two CreateTSPtP sensors, and adds no
 * fan. In both, an ID mismatch is only logged and building continues.
 */
using melvania.sc.ScanLib;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;

using melvania.lib.HWEnv;

namespace melvania.sc.InitModules
{
  public class Cross_Module_2 : BX61
  {
    public Cross_Module_2(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }
    protected override void VerifyCBUSID(CBUSStation qs)
    {
      // The station's raw ID is cast to the enum so it can be matched against the named cases.
      CBUS_ID myid = (CBUS_ID)qs.CBUS_ID;
      switch(myid)
              {
                  case CBUS_ID.BX61_Front_2:
                  case CBUS_ID.BX61_Rear_2:
                  case CBUS_ID.BX61_Dye_2:
                  case CBUS_ID.BX61_Dye_2a:
                      break;
                  // Any other ID only writes an error line; nothing is thrown.
                  default: HWEnv.WriteErrorLine("CBUS_ID mismatch in Cross_Module_2. Expected {0} or {1} or {2} or {3}, observed {4}",
              CBUS_ID.BX61_Front_2, CBUS_ID.BX61_Rear_2, CBUS_ID.BX61_Dye_2, CBUS_ID.BX61_Dye_2a, myid);
                      break;
              }
    }
    protected override void CreateShutter(IStationDescription isd, CBUSStation qs)
    {
        IFBDescription fbd = isd.GetFBDescription("FBShutter");
        // The shutter exists whenever a description exists; its Enabled flag is copied rather than
        // used to skip creation.
        if (fbd != null)
        {
            FunctionalBlock fb = new FB_LaserShutterSol(qs);
            fb.FBlockEnabled = fbd.Enabled;
            manager.Fblocks.AddFunctionalBlock(FBRole.FBLaserShutter, fb);
        }
    }

  }
  public class Cross_Module_BX58 : Cross_Module_4
  {
    public Cross_Module_BX58(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }
    protected override void VerifyCBUSID(CBUSStation qs)
    {
      CBUS_ID myid = (CBUS_ID)qs.CBUS_ID;
      if(myid != CBUS_ID.BX58_RedDr_1 && myid != CBUS_ID.BX58_RedDrHW_1)
        HWEnv.WriteErrorLine("CBUS_ID mismatch in Cross_Module_BX58. Expected {0} or {1}, observed {2}", 
                      CBUS_ID.BX58_RedDr_1, CBUS_ID.BX58_RedDrHW_1, myid);
    }

    protected override void CreateShutter(IStationDescription isd, CBUSStation qs)
    {
      IFBDescription fbd = isd.GetFBDescription("FBShutter");
      if (fbd != null)
      {
          FunctionalBlock fb = new FB_LaserShutterStepper(qs);
          fb.FBlockEnabled = fbd.Enabled;
          manager.Fblocks.AddFunctionalBlock(FBRole.FBLaserShutter, fb);
      }
    }

    protected override void CreateThermo(IStationDescription isd, CBUSStation qs)
    {
      // Both calls pass 0 as the last argument and differ only in the index, 0 then 1.
      CreateTSPtP(qs, isd, 0, 0);
      CreateTSPtP(qs, isd, 1, 0);
    }

    /// <summary>
    /// An empty override means the base class's fan creation is not called for this module.
    /// </summary>
    protected override void CreateFan(IStationDescription isd, CBUSStation qs)
    {
      // no fans on Cross Module BX58
    }
  }
}
