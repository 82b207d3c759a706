/*
 * Builder classes that turn module and station descriptions into registered hardware objects. The
 * CBUS-based builders (the BW power variants, the two crate controllers, BX61 and the cross
 * modules) each override hooks of a base builder. The hooks decide which power functional block to
 * use, whether fan, audio, thermo or shutter parts are created, which CBUS IDs a station may
 * report, and which ADC10 voltage and current channels go into Cygnal. Module_BA88 reads the board
 * version and conversion mode to build an LVDS module and a chain builder. It then registers the
 * crystal generator and the chain controller with the manager.
 */
using System;
using System.Collections;

using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;
using melvania.sc.HWCameras;
using melvania.sc.ScanLib;

namespace melvania.sc.InitModules
{
  /// <summary>
  /// The public constructor fixes the cygnal name "BW64" and its CBUS ID; the protected constructor
  /// lets a subclass pass its own name and ID through to BW58B.
  /// </summary>
  public class BW64 : BW58B
  {
    public BW64(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr, "BW64", CBUS_ID.CBUSDID_BW64)
    {
    }

    protected BW64(CBUSMapper _map, IModuleDescription moddescr, string cyName, CBUS_ID stId)
      : base(_map, moddescr, cyName, stId)
    {
    }

    protected override string ProcessorStationName() { return "PWRBW64"; }

    /// <summary>
    /// The body is empty, so a BW64 creates no fan through this hook.
    /// </summary>
    protected override void CreateFan(IStationDescription isd, CBUSStation st)
    {
    }


    /// <summary>
    /// Similar to override in BW61-62 but using FBPowerDsp
    /// </summary>
    protected override FBPower CreatePowerFB(CBUSStation st)
    {
      return new FBPowerDsp(st);
    }


    /// <summary>
    /// Delegates to the shared helper; note that the helper takes the station first and the
    /// description second.
    /// </summary>
    protected override void CreateAudioIndicator(IStationDescription isd, CBUSStation st)
    {
      _CreateAudioIndicator(st, isd);
    }



    /// <summary>
    /// Does not call base.AddBWCygnals, so a BW64 gets exactly these nine channels and nothing from
    /// BW58B's list. They are indexed through CygnalNameMapDsp, not CygnalNameMapBW. The six VP*
    /// entries are added as voltages (AddU) and the three IP* entries as currents (AddI).
    /// </summary>
    protected override void AddBWCygnals(string name, CBUSStation st, IStationDescription isd)
    {
      // One ADC10 parameter table is read from the station description and shared by all nine
      // channels.
      Hashtable pars = isd.ADC10Parameters();

      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VPCM11));
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VPCS));
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VPCM2));
      Cygnal.AddI(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.IPCS));
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VPCS2));
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VP12V));
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.VP12V2));
      Cygnal.AddI(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.IP12V));
      Cygnal.AddI(new CygnalADC10(name, st, pars, (int)CygnalNameMapDsp.IP12V2));
    }
  }

}

namespace melvania.sc.InitModules
{
  /// <summary>
  /// Master station module in a crate.
  /// 
  /// The master module contains
  ///   Crystal generator
  ///   Power interface
  ///   CBUS status indicator interface
  ///   Temperature sensor (just one for whole crate) <br/> 
  ///   
  ///   This  class inserts the temp sensors.
  ///   
  /// </summary>
  public class Contr_0 : Contr_x
  {
    public Contr_0(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr)
    {
    }


    /// <summary>
    /// Adds one CBUS station and creates two temperature sensors, indices 0 and 1, on it with
    /// CreateTSMtD. Contr_1 differs only in using CreateTSPtP.
    /// </summary>
    protected override void CreateCxTempSensors(IStationDescription sect)
    {
      CBUSStation st = AddCBUS_Station(sect);
      CreateTSMtD(st, sect, 0);
      CreateTSMtD(st, sect, 1);
    }
  }

  /// <summary>
  /// Master station module in a crate.
  /// 
  /// The master module contains
  ///   Crystal generator
  ///   Power interface
  ///   CBUS status indicator interface
  ///   Temperature sensor (just one for whole crate) <br/> 
  ///   
  ///   This  class inserts the temp sensors.
  ///   
  /// </summary>
  public class Contr_1 : Contr_x
  {
    public Contr_1(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr)
    {
    }

    protected override void CreateCxTempSensors(IStationDescription sect)
    {
      // Both sensors go on this single station, in the same way as Contr_0.
      CBUSStation st = AddCBUS_Station(sect);
      CreateTSPtP(st, sect, 0);
      CreateTSPtP(st, sect, 1);
    }
  }
}


namespace melvania.sc.InitModules
{
  /// <summary>
  /// "LSFTY" station
  /// </summary>
  public class BX61 : CBUSModuleBuilder
  {
    public BX61(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr)
    {
    }

    /// <summary>
    /// Fixed order: station from the "LSFTY" description, ID check, laser-safety block registered
    /// under FBRole.LSFTYBuilder, then the fan, thermo and shutter hooks, and finally the ADC10
    /// channels. Subclasses change the steps only through these virtual hooks.
    /// </summary>
    protected override void CreateStations(IProcessorDescr ProcessorDescr)
    {
      IStationDescription isd = ProcessorDescr.GetStation("LSFTY");
      CBUSStation st = AddCBUS_Station(isd);
      // A wrong ID is only logged; construction carries on with the same station.
      VerifyCBUSID(st);

      FunctionalBlock fb = manager.CreateFBLaserSafety(st);
      // The block's enabled flag mirrors the Enabled setting of the station description.
      fb.FBlockEnabled = isd.Enabled;
      FBRole fbrole = FBRole.LSFTYBuilder;
      manager.Fblocks.AddFunctionalBlock(fbrole, fb);

      CreateFan(isd, st);
      CreateThermo(isd, st);
      CreateShutter(isd, st);

      Hashtable pars = isd.ADC10Parameters();

      AddCygnalChannels(st, pars);
    }

    /// <summary>
    /// Accepts only CBUSDID_BX61 and reports a mismatch through WriteErrorLine. The cross modules
    /// override this to accept their own IDs instead.
    /// </summary>
    protected virtual void VerifyCBUSID(CBUSStation st)
    {
      CBUS_ID stID = (CBUS_ID)st.CBUS_ID;
      if (stID != CBUS_ID.CBUSDID_BX61)
        HWEnv.WriteErrorLine("CBUS_ID mismatch in BX61. Expected {0} observed {1}", CBUS_ID.CBUSDID_BX61, stID);
    }

    protected virtual void CreateFan(IStationDescription isd, CBUSStation st)
    {
      FBFan.Create(isd, st);
    }

    /// <summary>
    /// Empty hook; Cross_Module_4 overrides it to add one temperature sensor.
    /// </summary>
    protected virtual void CreateThermo(IStationDescription isd, CBUSStation st)
    {}

    /// <summary>
    /// Empty hook; none of the classes here override it.
    /// </summary>
    protected virtual void CreateShutter(IStationDescription isd, CBUSStation st)
    { }

    /// <summary>
    /// Adds four voltage channels, all named "LSFTY", from the CygnalNameMapBW indices. Overrides
    /// call base first and then append their own channels.
    /// </summary>
    protected virtual void AddCygnalChannels(CBUSStation st, Hashtable pars)
    {
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VP12V));
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VP3V));
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VPCS));
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VP5V));
    }

  }

  public class Cross_Module_3 : Cross_Module_2
  {
    public Cross_Module_3(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr)
    {
    }
    /// <summary>
    /// Either of the two cross remote-load IDs passes. A mismatch is written with WriteLine and a
    /// "*****" prefix, not with WriteErrorLine.
    /// </summary>
    protected override void VerifyCBUSID(CBUSStation st)
    {
      CBUS_ID stID = (CBUS_ID)st.CBUS_ID;
      if (stID != CBUS_ID.CBUSDID_CROSS_REM_LOAD_BX61 && stID != CBUS_ID.CBUSDID_CROSS_REM_LOAD_PICO)
        HWEnv.WriteLine("***** CBUS_ID mismatch in Cross_Module_3. Expected {0} or {1}, observed {2}", 
          CBUS_ID.CBUSDID_CROSS_REM_LOAD_BX61, CBUS_ID.CBUSDID_CROSS_REM_LOAD_PICO, stID);
    }

    protected override void AddCygnalChannels(CBUSStation st, Hashtable pars)
    {
      // Runs the base list first so channels accumulate. VP24V follows, and Cross_Module_4 then
      // appends VPCM after it.
      base.AddCygnalChannels(st, pars);      
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VP24V));
    }
  }

  public class Cross_Module_4 : Cross_Module_3
  {
    public Cross_Module_4(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr)
    {
    }

    protected override void CreateThermo(IStationDescription isd, CBUSStation st)
    {
      // One temperature sensor on the cross station, created with CreateTSPtP using indices 0 and
      // 0.
      CreateTSPtP(st, isd, 0, 0);
    }

    protected override void VerifyCBUSID(CBUSStation st)
    {
      CBUS_ID stID = (CBUS_ID)st.CBUS_ID;
      // Four IDs pass, each compared as an int, and this replaces the Cross_Module_3 check
      // entirely. Any other value is only logged.
      if ((int)stID != (int) CBUS_ID.CBUSDID_CROSS_REM_LOAD_BV70 
        && (int)stID != (int)CBUS_ID.CBUSDID_CROSS_REM_LOAD_ND 
        && (int)stID != (int)CBUS_ID.CBUSDID_CROSS_REM_LOAD_BX61_VPCM01
        && (int)stID != (int)CBUS_ID.CBUSDID_CROSS_REM_LOAD_PICO_VPCM01
      )
        HWEnv.WriteLine("CBUS_ID mismatch in Cross_Module_4. Expected {0} or {1}, observed {2}",
          CBUS_ID.CBUSDID_CROSS_REM_LOAD_BV70, CBUS_ID.CBUSDID_CROSS_REM_LOAD_ND, stID);
    }

    protected override void AddCygnalChannels(CBUSStation st, Hashtable pars)
    {
      base.AddCygnalChannels(st, pars);
      Cygnal.AddU(new CygnalADC10("LSFTY", st, pars, (int)CygnalNameMapBW.VPCM));
    }
  }

}
namespace melvania.sc.InitModules
{
  /// <summary>
  /// Builds crystal and chaincontrol
  /// </summary>
  public class Module_BA88 : ModuleBuilder
  {
    public Module_BA88(IModuleDescription moddescr)
      : base(moddescr)
    {
    }

    public override void InitModule()
    {
      // The `as` cast yields null when the description is not an IBA83ModuleDescription, so the
      // method throws before anything is built.
      IBA83ModuleDescription BA88mdt = ModuleDescription as IBA83ModuleDescription;
      if(BA88mdt==null) 
        throw new System.ApplicationException("Invalid ModuleDescriptor in Module_BA88");

      FBCommunicationModule com_fb = manager.GetCommunicationModule();
      IMCBspModule digitalBSP = com_fb.m_digital;

      // BoardVer must be the exact name of a BAVersion member; otherwise Enum.Parse throws an
      // ArgumentException.
      BAVersion baVersion = (BAVersion)System.Enum.Parse(typeof(BAVersion), BA88mdt.BoardVer);

      LVDSModule _lvds = null;
      FBADCChainBuilder ccFB = null;

      // Only CONVMODE.BA87 combined with one of the four C7 versions gets past this switch. For
      // example, BoardVer "BA88_C7_I2" yields a BA88_C7_Module wrapped by a BA87_C7_ChainBuilder.
      // Every other combination throws before any block is registered.
      switch (BA88mdt.ConvMode)
      {
        case CONVMODE.BA87:
          switch(baVersion)
          {
            case BAVersion.BA88_C7_I4:
            case BAVersion.BA88_C7_I3:
            case BAVersion.BA88_C7_I2:
            case BAVersion.BA88_C7_I1:
              _lvds = new BA88_C7_Module(digitalBSP, baVersion);
              ccFB = new BA87_C7_ChainBuilder(_lvds);
              break;
            default: throw new Exception(String.Format("Not supported with BA88 C7 version: {0}", baVersion));
          }
          break;
        default:
          throw new System.ApplicationException(String.Format("Unsupported ConvolutionMode in Module_BA88.InitModule: {0}",
            BA88mdt.ConvMode));
      }


      // The crystal generator shares the digital BSP used by the LVDS module and takes its
      // frequency from the description's Fcrystal.
      FBMainGenerator fbmain = new FBMainGenerator(digitalBSP, (ModuleDescription as IBA83ModuleDescription).Fcrystal, Name );
      manager.Fblocks.AddFunctionalBlock(FBRole.CrystalGen, fbmain);
      // ccFB cannot be null here, because every path that leaves it null throws.
      manager.Fblocks.AddFunctionalBlock(FBRole.ChainController, ccFB);

      // The module name is added to the manager only after both blocks are registered.
      manager.Add(Name);
    }
  }

  

}



namespace melvania.sc.InitModules
{
  public class BW61 : BW58B
  {
    /// <summary>
    /// Passes the name "BW61" and CBUSDID_BV61 to BW58B.
    /// </summary>
    public BW61(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr, "BW61", CBUS_ID.CBUSDID_BV61)  { }

    protected BW61(CBUSMapper _map, IModuleDescription moddescr, string cyName, CBUS_ID stId)
      : base(_map, moddescr, cyName, stId) { }

    /// <summary>
    /// Uses FBPowerEx. BW62 inherits this, and BW63 replaces it with FBPowerDsp.
    /// </summary>
    protected override FBPower CreatePowerFB(CBUSStation st)
    {
      return new FBPowerEx(st);
    }

    protected override void CreateAudioIndicator(IStationDescription isd, CBUSStation st)
    {
      _CreateAudioIndicator(st, isd);
    }

  }  // class BW61
}

namespace melvania.sc.InitModules
{
  public class BW62 : BW61
  {
    public BW62(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr, "BW62", CBUS_ID.CBUSDID_BV62) { }

    protected BW62(CBUSMapper _map, IModuleDescription moddescr, string cyName, CBUS_ID stId)
      : base(_map, moddescr, cyName, stId) { }


    /// <summary>
    /// Extends BW61's channel list instead of replacing it: base channels first, then VPCM11 from
    /// CygnalNameMapBW. BW63 inherits this list unchanged.
    /// </summary>
    protected override void AddBWCygnals(string name, CBUSStation st, IStationDescription isd)
    {
      base.AddBWCygnals(name, st, isd);
      // The parameter table is read again here because the base method keeps its own copy local.
      Hashtable pars = isd.ADC10Parameters();
      Cygnal.AddU(new CygnalADC10(name, st, pars, (int)CygnalNameMapBW.VPCM11));
    }
  }

}
namespace melvania.sc.InitModules
{
  public class BW63 : BW62
  {
    public BW63(CBUSMapper _map, IModuleDescription moddescr)
      : base(_map, moddescr, "BW63", CBUS_ID.CBUSDID_BW63) { }

    protected BW63(CBUSMapper _map, IModuleDescription moddescr, string cyName, CBUS_ID stId)
      : base(_map, moddescr, cyName, stId) { }

    /// <summary>
    /// The power block is the only difference from BW62; BW63 keeps BW62's channels and BW61's
    /// audio indicator.
    /// </summary>
    protected override FBPower CreatePowerFB(CBUSStation st)
    {
      return new FBPowerDsp(st);
    }
  }

}
