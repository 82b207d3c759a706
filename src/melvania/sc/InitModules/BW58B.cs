/*
 * Builds the stations and functional blocks of a BW58B-type module from a processor description.
 * CreateStations looks up the station named by ProcessorStationName and checks its ID against
 * RequiredStationId. It then registers a CBUS station and attaches, in order, a CreateTSPtP
 * sensor, an optional audio indicator, an optional battery, a power block, a fan and seven ADC10
 * signals. Derived types reuse the sequence through the protected constructor, which sets a
 * different signal name and expected ID, and through the virtual hooks.
 */
using melvania.sc.ScanLib;
using System.Collections;
using melvania.sc.HWCore;
using melvania.lib.Interfaces;
using melvania.lib.HWEnv;

namespace melvania.sc.InitModules
{
  public class BW58B : BW58
  {
    /// <summary>
    /// Expected ID for the station; CheckID only logs a mismatch and never stops construction.
    /// </summary>
    protected CBUS_ID RequiredStationId;
    protected string CygnalStationName;

    /// <summary>
    /// Fixes the signal name "BW58" and BW58B_GEN_ID; derived types pass their own values through
    /// the protected constructor instead.
    /// </summary>
    public BW58B(CBUSMapper _map, IModuleDescription moddescr) : this(_map, moddescr, "BW58", CBUS_ID.BW58B_GEN_ID) { }

    protected BW58B(CBUSMapper _map, IModuleDescription moddescr, string cyName, CBUS_ID stId) : base(_map, moddescr)
    {
      RequiredStationId = stId;
      CygnalStationName = cyName;
    }

    protected override void CreateStations(IProcessorDescr ProcessorDescr)
    {
      IStationDescription isd = ProcessorDescr.GetStation(ProcessorStationName());

      // On a wrong ID an error line is written, but the station is still added and populated
      // below.
      CheckID(isd, RequiredStationId);

      CBUSStation st = AddCBUS_Station(isd);

      CreateTSPtP(st, isd, 0, 0);

      // Depends on the station actually reporting BW58B_Audio_ID, independently of
      // RequiredStationId.
      CreateAudioIndicator(isd, st); 

      CreateFBBattery(isd, st);

      FBRole fbr = FBRole.FBPower;
      // The power block is always created, unlike the battery and audio blocks, which need an
      // enabled description.
      FBPower fbp = CreatePowerFB(st);

      manager.Fblocks.AddFunctionalBlock(fbr, fbp);

      CreateFan(isd, st);

      AddBWCygnals(CygnalStationName, st, isd);
    }

    protected virtual string ProcessorStationName() { return "PWR"; }

    protected virtual FBPower CreatePowerFB(CBUSStation st)
    {
      return new FBPower(st);
    }

    protected void CheckID(IStationDescription isd, CBUS_ID id)
    {
      if (isd.ID != id) HWEnv.WriteErrorLine("Wrong CBUS_ID, expected {0}, received: {1}", id, isd.ID);
    }

    protected virtual void AddBWCygnals(string name, CBUSStation st, IStationDescription isd)
    {
      // The same parameter table feeds every channel: 6, 19 and 20 go through AddI, and 12, 13, 17
      // and 18 through AddU.
      Hashtable hash = isd.ADC10Parameters();

      Cygnal.AddI(new CygnalADC10(name, st, hash, 6));
      Cygnal.AddU(new CygnalADC10(name, st, hash, 12));
      Cygnal.AddU(new CygnalADC10(name, st, hash, 13));
      Cygnal.AddU(new CygnalADC10(name, st, hash, 17));
      Cygnal.AddU(new CygnalADC10(name, st, hash, 18));
      Cygnal.AddI(new CygnalADC10(name, st, hash, 19));
      Cygnal.AddI(new CygnalADC10(name, st, hash, 20));
    }

    protected virtual void CreateAudioIndicator(IStationDescription isd, CBUSStation st)
    {
      if(isd.ID == CBUS_ID.BW58B_Audio_ID) _CreateAudioIndicator(st, isd);
    }

    protected virtual void CreateFBBattery(IStationDescription isd, CBUSStation st)
    {
      IFBDescription fbd = isd.GetFBDescription("FBBattery");
      // No description, or a disabled one, means no battery block is registered at all.
      if (fbd != null && fbd.Enabled)
      {
        FBBatteryCBUS bat = new FBBatteryCBUS(st);
        manager.Fblocks.AddFunctionalBlock(FBRole.FBBattery, bat);
      }
    }

    protected void _CreateAudioIndicator(CBUSStation st, IStationDescription isd)
    {
      IFBDescription fb = isd.GetFBDescription("FBAudioIndicator");
      if (fb != null && fb.Enabled)
      {
        FBAudioIndicator indicator = new FBAudioIndicator(st);
        manager.Fblocks.AddFunctionalBlock(FBRole.FBAudioIndicator, indicator);
      }
    }
  }
}
