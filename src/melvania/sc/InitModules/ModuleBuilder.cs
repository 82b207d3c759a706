/*
 * Builds CBUS modules from module descriptions by creating the module, its stations and their
 * functional blocks, and registering them with the module manager. CBUSModuleBuilder.InitModule
 * creates the module, calls the subclass's CreateStations, and only then adds the module to the
 * manager. Stations are created through AddCBUS_Station, which binds each one to the current
 * module field. The temperature-sensor helpers look up "TSENSOR#..." descriptions and register the
 * enabled ones with the manager's sensor manager. The concrete builders select stations by fixed
 * names and attach data streams, ADC signals, parameters and download blocks.
 */
using System;
using System.Collections;

using melvania.lib.RelPRV;
using melvania.lib.Interfaces;
using melvania.lib.HWEnv;

using melvania.sc.ScanLib;
using melvania.sc.HWCore;
using melvania.sc.HWCameras;

namespace melvania.sc.InitModules
{
  /// <summary>
  /// Holds the manager and the block description for subclasses, which create their block in
  /// InstantiateFB.
  /// </summary>
  public abstract class FunctionalBlockBuilder
  {
    public ModuleManager manager;
    protected IFBlock FBDescr;
    public abstract void InstantiateFB();
    public FunctionalBlockBuilder(ModuleManager mm, IFBlock _descr)
    {
      this.manager = mm;
      this.FBDescr = _descr;
    }
  }

  public abstract class ModuleBuilder
  {
    protected IModuleDescription ModuleDescription;
    protected ModuleBase baseModule;
    protected ModuleManager manager;
    protected CBUSMapper Mapping;
    protected ModuleBase _interfaceModule, module;
    /// <summary>
    /// Yields null when ModuleDescription is null, which is the case after the string constructor.
    /// </summary>
    protected string Name => ModuleDescription?.Name;

    public abstract void InitModule();

    public ModuleBuilder(IModuleDescription moddescr) {
      this.manager = ModuleManager.Instance;
      this.ModuleDescription = moddescr;
    }
    /// <summary>
    /// ModuleDescription stays null here, so InitModule() and CBUSMD cannot be used on builders
    /// created this way.
    /// </summary>
    public ModuleBuilder(string ModuleName) {
      this.manager = ModuleManager.Instance;
    }
  }

  public abstract class CBUSModuleBuilder : ModuleBuilder
  {
    /// <summary>
    /// Declared as CBUSModule, this field hides the base field of the same name; every method in
    /// this class uses this one.
    /// </summary>
    protected CBUSModule module;

    protected abstract void CreateStations(IProcessorDescr moddescr);

    public CBUSModuleBuilder(CBUSMapper _map, IModuleDescription moddescr) :
      base(moddescr) {
      this.Mapping = _map;
    }

    /// <summary>
    /// CreateStations runs before manager.Add, so an exception thrown while building stations
    /// leaves the module unregistered.
    /// </summary>
    public override void InitModule() {
      string id = ModuleDescription.Id;
      module = new CBUSModule(id);
      module.serialNumber = ModuleDescription.SerialNumber;
      // CBUSMD casts the description, so a description that is not an ICBUSModuleDescription
      // throws InvalidCastException at this point.
      CreateStations(CBUSMD.ProcessorDescr);
      manager.Add(module);
    }
    /// <summary>
    /// Sets no serial number and passes null to CreateStations; the overrides shown here all read
    /// their argument, so this overload suits only subclasses whose CreateStations accepts null.
    /// </summary>
    public void InitModule(string name) {
      module = new CBUSModule(name);
      CreateStations(null);
      manager.Add(module);
    }

    protected ICBUSModuleDescription CBUSMD {
      get { return (ICBUSModuleDescription)this.ModuleDescription; }
    }

    /// <summary>
    /// The parameter registers itself; nothing is stored in this builder.
    /// </summary>
    protected void AddCBUSHParameter(CBUSHParameter chp) {
      chp.Register();
    }

    /// <summary>
    /// A failure is reported as a Fatal init error and not rethrown, so the station may be left
    /// partly filled, and AddCBUS_Station still attaches it.
    /// </summary>
    protected virtual void InitializeStation(CBUSStation cb,
      IStationDescription prm)
    {
       try
       {
         cb.StationName = prm.Name;
         cb.CBUS_ID = (int)prm.ID;
         cb.StationAddress = prm.ADDR;
         cb.FIRMWARE_VER = prm.Version;
         cb.FIRMWARE_CSM = prm.FIRMWARE_CSM;
         cb.Diag = prm.Diag;  
       }
       catch (Exception e) {
          ModuleManager.ErrHandler.NotifyError("Invalid CBUS Station description: " + prm.Name,
            e, ErrorLevel.Fatal, ErrorLocation.Init);
       }
    }
    protected virtual void InitializeStation(CBUSStation cb, string _name, int _id, int _adr) {
      try {
        cb.StationName = _name;
        cb.CBUS_ID = _id;
        cb.StationAddress = _adr;
      }
      catch (Exception e) {
        ModuleManager.ErrHandler.NotifyError("Invalid CBUS Station description: " + _name,
          e, ErrorLevel.Fatal, ErrorLocation.Init);
      }
    }

    /// <summary>
    /// The station is constructed with the current module, so InitModule must already have assigned
    /// module. The station is initialized first and then attached.
    /// </summary>
    public CBUSStation AddCBUS_Station(IStationDescription ProcessorDescr) {
      CBUSStation station = new CBUSStation(module);
      InitializeStation(station, ProcessorDescr);
      module.AddCBUS_Station(station);
      return station;
    }
    public CBUSStation AddCBUS_Station(string _name, int _id, int _adr) {
      CBUSStation station = new CBUSStation(module);
      InitializeStation(station, _name, _id, _adr);
      module.AddCBUS_Station(station);
      return station;
    }

    /// <summary>
    /// The key is "TSENSOR#" followed by the index, e.g. idx 0 gives "TSENSOR#0". A missing
    /// description, or one that is not a sensor description, creates nothing.
    /// </summary>
    public void CreateTSPtP(CBUSStation stdc, IStationDescription isd, int idx) {
      ITSensorDescription tsd = isd.GetFBDescription("TSENSOR#" + idx.ToString()) as ITSensorDescription;
      if (tsd != null) {
        FBTSensor fbd = new FBTDallasPtP(stdc, idx);
        this.RegisterTSensor(fbd, tsd);
      }
    }

    /// <summary>
    /// Same lookup as the overload above, but the delay is passed to the sensor block.
    /// </summary>
    public void CreateTSPtP(CBUSStation stdc, IStationDescription isd, int idx, int _delay) {
      ITSensorDescription tsd = isd.GetFBDescription("TSENSOR#" + idx.ToString()) as ITSensorDescription;
      if (tsd != null) {
        FBTSensor fbd = new FBTDallasPtP(stdc, idx, _delay);
        this.RegisterTSensor(fbd, tsd);
      }
    }

    /// <summary>
    /// Skips the description lookup: the sensor is always created and registered under the given
    /// role.
    /// </summary>
    public void CreateTSPtP(CBUSStation stdc, TSensor role, int idx) {
      FBTSensor fbd = new FBTDallasPtP(stdc, idx);
      this.RegisterTSensor(fbd, role);
    }

    /// <summary>
    /// The on-chip sensor uses the fixed key "TSENSOR#CYGNAL" instead of an index.
    /// </summary>
    public void CreateTSCyg(CBUSStation stdc, IStationDescription prm) {
      ITSensorDescription tsd = prm.GetFBDescription("TSENSOR#CYGNAL") as ITSensorDescription;
      if (tsd != null) {
        FBTSensor cyg = new FBTCygnalInternal(stdc);
        this.RegisterTSensor(cyg, tsd);
      }
    }

    /// <summary>
    /// Concatenating an int gives the same "TSENSOR#&lt;idx&gt;" key as CreateTSPtP, but this
    /// builds an FBTDallasMtD block.
    /// </summary>
    public void CreateTSMtD(CBUSStation stdc, IStationDescription prm, int idx) {
      ITSensorDescription tsd = prm.GetFBDescription("TSENSOR#" + idx) as ITSensorDescription;
      if (tsd != null) {
        FBTSensor fbd = new FBTDallasMtD(stdc, idx);
        this.RegisterTSensor(fbd, tsd);
      }
    }

    /// <summary>
    /// Disabled descriptions are ignored. An empty role registers the sensor without a role.
    /// Otherwise the role string is parsed, and an InsideBoot sensor is also registered as a
    /// functional block.
    /// </summary>
    public void RegisterTSensor(FBTSensor ts, ITSensorDescription fbs) {
      if (fbs.Enabled) {
        if (fbs.Role != "") {
          TSensor role = FBTSensor.TSensorRoleFromString(fbs.Role);
          manager.m_TSManager.AddSensor(role, ts);
          if (role == TSensor.InsideBoot) {
            manager.Fblocks.AddFunctionalBlock(FBRole.InsideBootSensor, ts);
          }
        }
        else {
          manager.m_TSManager.AddSensor(ts);
        }
      }
    }
    /// <summary>
    /// TSensor.Undefined plays the part of the empty role string in the overload above.
    /// </summary>
    public void RegisterTSensor(FBTSensor ts, TSensor role) {
      if (role != TSensor.Undefined) {
        this.manager.m_TSManager.AddSensor(role, ts);
        if (role == TSensor.InsideBoot) {
          manager.Fblocks.AddFunctionalBlock(FBRole.InsideBootSensor, ts);
        }
      }
      else {
        manager.m_TSManager.AddSensor(ts);
      }
    }
  }

  // Simple modules

  public class BK02 : CBUSModuleBuilder
  {
    public BK02(CBUSMapper _map, IModuleDescription moddescr) :
      base(_map, moddescr) {
    }
    protected override void CreateStations(IProcessorDescr ProcessorDescr) {
      // Uses a single station, found by the name "INCLINOMETER".
      IStationDescription prm = ProcessorDescr.GetStation("INCLINOMETER");

      CBUSStation station = this.AddCBUS_Station(prm);
      IFBCBUSDataStreamDescription fbc = prm.GetFBDescription("FBCBUSDataStream") as IFBCBUSDataStreamDescription;
      // The stream block is always constructed, but it is registered only when its description
      // exists and is enabled.
      FBCBUSDataStream fbs = new FBCBUSDataStream(station);
      if (fbc != null) {
        // Enum.Parse matches the packet id by name and throws ArgumentException when there is no
        // matching member.
        fbs.PID = (StreamPacketId)Enum.Parse(typeof(StreamPacketId), fbc.PacketId);
        fbs.FBlockEnabled = fbc.Enabled;
        if (fbs.FBlockEnabled) {
          FBRole role = FBRole.CBUSDataStream;
          this.manager.Fblocks.AddFunctionalBlock(role, fbs);
        }
      }
    }
  }
  public class BA87CBUS : CBUSModuleBuilder
  {
    /// <summary>
    /// Both values are protected and set in the constructor, so a derived builder can change them
    /// before CreateStations runs.
    /// </summary>
    protected string CygnalStationName;
    protected CBUS_ID RequiredStationId;
    public BA87CBUS(CBUSMapper _map, IModuleDescription moddescr) :
      base(_map, moddescr) {
      this.CygnalStationName = "BA87CBUS";
      this.RequiredStationId = CBUS_ID.S1NC;
    }
    protected override void CreateStations(IProcessorDescr processorDescr) {
      IStationDescription prm = processorDescr.GetStation("BA87CBUS");

      CBUSStation station = this.AddCBUS_Station(prm);
      // The ID check runs after the station is already attached. A mismatch throws out of
      // InitModule, so the module is never added to the manager.
      CheckID(prm, RequiredStationId);

      // Sensor index 0 is created with a delay of 0.
      this.CreateTSPtP(station, prm, 0, 0);

      AddBWCygnals(CygnalStationName, station, prm);

      FBBA87Download dwnl = new FBBA87Download(station);
      FBRole role = FBRole.BA87DownloadFromCBUS;
      manager.Fblocks.AddFunctionalBlock(role, dwnl);
      FBCommunicationModule cmm = manager.GetCommunicationModule();
      LVDSModule lvds = cmm.m_digital.LVDS;
      // The LVDS module of the communication module must be a BA_BBUS_Module, because the download
      // block is handed to it. Any other type throws ApplicationException.
      if (!(lvds is BA_BBUS_Module)) {
        throw new ApplicationException(
          string.Format("Bad ADC for CBUSBA8X : {0}, Expected BA87_Base_Module", lvds.GetType()));
      }
      else {
        BA_BBUS_Module bbusModule = lvds as BA_BBUS_Module;      
        bbusModule.FbDownloadEnable = dwnl;
      }
    }

    protected void CheckID(IStationDescription isd, CBUS_ID id) {
      if (isd.ID != id) {
        throw new ApplicationException(
          string.Format("Wrong CBUS_ID, expected {0}, received: {1}", id, isd.ID));
      }
    }

    protected void AddBWCygnals(string name, CBUSStation st, IStationDescription isd) {
      // Registers ADC10 channels 3, 4 and 5 as voltage signals under the given name, all from the
      // same parameter table.
      Hashtable prm = isd.ADC10Parameters();
      // Bandwitch
      Cygnal.AddU(new CygnalADC10(name, st, prm, 3, 1, 0.0, 0.0));
      Cygnal.AddU(new CygnalADC10(name, st, prm, 4, 1, 0.0, 0.0));
      Cygnal.AddU(new CygnalADC10(name, st, prm, 5, 1, 0.0, 0.0));
    }
  }
  
  public class Laser_6 : Laser_2G
  {
    public Laser_6(CBUSMapper _map, IModuleDescription moddescr) :
      base(_map, moddescr) {
    }
    /// <summary>
    /// Hook from Laser_2G: supplies the block type used for this laser.
    /// </summary>
    protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs) {
       return new FBLaser_6(qs);
    }

    /// <summary>
    /// Rejects any block that is not an FBLaser, because the Q_L parameter needs the typed laser
    /// while the DAC parameters take the plain block.
    /// </summary>
    protected override void AddCBUSParameters(CBUSFunctionalBlock lfb) {
       FBLaser laser = lfb as FBLaser;
       if (laser == null) {
          throw new Exception("Bad functional block in Module_Laser_6");
       }       
       AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.L6DACMain, lfb, 7, 0x10, 0x14));       
       AddCBUSHParameter(new CbusPrmQ_L (CBUSParams.Q_L, laser, 4, 0x15, 0x19));
       AddCBUSHParameter(new CbusPrmDACNoTemp(CBUSParams.L6PinD, lfb, 5, 0xffff));
       AddCBUSHParameter(new CbusPrmDACNoTemp(CBUSParams.L6IntLevelDac, lfb, 2, 0x1F));
    }

    protected override void AddCygnalADCs(CBUSStation qs, IStationDescription isd) {
       // Adds the on-chip sensor before the ADC signals. Channel 3 is added through AddI and the
       // other channels through AddU, all with the same scale factor.
       this.CreateTSCyg(qs, isd);
       Hashtable prm = isd.ADC10Parameters();
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 1, 0.000192, 0.0, 0.0));
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 2, 0.000192, 0.0, 0.0));
       Cygnal.AddI(new CygnalADC10("Laser", qs, prm, 3, 0.000192, 0.0, 0.0));
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 4, 0.000192, 0.0, 0.0));
       // Bandwitch     
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 10, 0.000192, 0.0, 0.0));
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 12, 0.000192, 0.0, 0.0));
       Cygnal.AddU(new CygnalADC10("Laser", qs, prm, 18, 0.000192, 0.0, 0.0));
    }
  }
  /// <summary>
  /// Template method: CreateStations builds three stations in order, fixed by the names S3DC1,
  /// S3DL0 and S3DL1, and subclasses supply the last two through the abstract methods.
  /// </summary>
  public abstract class RF_Module : CBUSModuleBuilder
  {
    // Шаблонный метод
    // Создает нужное количество станций и заполняет их необходимыми параметрами
    //   и подключает функциональные блоки

    protected abstract void CreateRFSignal_BR(IStationDescription prm);
    protected abstract void CreateRFHeterodyne_BR(IStationDescription prm);

    public RF_Module(CBUSMapper _map, IModuleDescription moddescr) :
      base(_map, moddescr) {
    }

    /// <summary>
    /// Virtual, so a subclass can replace it. It returns the station so that callers can attach
    /// further blocks to it.
    /// </summary>
    protected virtual CBUSStation CreateRFMHz11(IStationDescription prm) {
      CBUSStation stdc = this.AddCBUS_Station(prm);
      this.CreateTSPtP(stdc, prm, 0);

      return stdc;
    }
    /// <summary>
    /// prm must implement IFSynthStationDescriptionEx, because the oscillators are read through
    /// that interface.
    /// </summary>
    public void InitFSynth(FBFSynth fs, IFSynthStationDescription prm) {
      IFSynthStationDescriptionEx prmEx = prm as IFSynthStationDescriptionEx;
      fs.m_DOsc = prmEx.GetOscillators();
    }
    protected override void CreateStations(IProcessorDescr prm) {
      this.CreateRFMHz11(prm.GetStation("S3DC1"));
      this.CreateRFSignal_BR(prm.GetStation("S3DL0"));
      this.CreateRFHeterodyne_BR(prm.GetStation("S3DL1"));
    }

    /// <summary>
    /// Does the same as CreateRFMHz11, but does not return the station.
    /// </summary>
    protected void CreateRFThermo(IStationDescription prm) {
      CBUSStation stdc = this.AddCBUS_Station(prm);
      this.CreateTSPtP(stdc, prm, 0);
    }
  }
}
