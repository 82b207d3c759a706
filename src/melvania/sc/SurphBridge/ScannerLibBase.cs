/*
 * Manages process-wide scanner set-up held in static state and ScannerEnv: building modules from
 * configuration, waking the hardware and tearing everything down. InitScannerLib, run by every
 * constructor, starts the notifier and routes fatal messages to ErrMessage. InitParameters builds
 * the modules, DeviceInit reports readiness through ScannerEnv.OnDev, and Init powers the hardware
 * once, guarded by the static Inited flag. Reset and DeviceClose undo this; DeviceClose also
 * detaches the notifier and silences Env output.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;

using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.RelPRV;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;
using melvania.sc.HWCore;
using melvania.sc.InitModules;

using Env=melvania.lib.Gen.Env;

namespace melvania.sc.SurphBridge
{
	/// <summary>
	/// encapsulates the official scanner interface
	/// </summary>
	public class ScannerLibBase
	{
		private static bool Inited=false;
    public static ErrorHandler InitErrorHandler=null;

    /// <summary>
    /// Collects every message passed to ErrMessage; nothing in this class clears it.
    /// </summary>
    private static ArrayList errList = new ArrayList();  
    



		#region resetting

		public ScannerLibBase()
		{
      InitScannerLib();
    }


		public static void InitScannerLib()
		{
			ScannerNotifier.InitNotifier();

			if (!Inited)
			{
				ScannerLibBase.Reset();
			}

      // redirect fatal error
      Env.ErrMessage=new ErrMessageCallBack(ScannerLibBase.ErrMessage);
		}
    
		/// <summary>
		/// Destroys and drops the modules and CBUS map, and replaces OpModes, only when modules
		/// exist. It always clears Inited and runs Memory.Cleanup and a full GC, so a second call
		/// only repeats the cleanup.
		/// </summary>
		public static void Reset()
		{
			if (ScannerEnv.Modules!=null)
			{
				ScannerEnv.Modules.Destroy();
        ScannerNotifier.Dispose();
				
        ScannerEnv.Modules=null;
        ScannerEnv.CBUSMap=null;
        ScannerEnv.OpModes=new OperationModeManager();
			}
			Inited=false;

      Memory.Cleanup();
      GC.Collect();
		}


		public static void ScannerOff()
		{
			Inited=false;
		}

		#region init scanner only


    /// <summary>
    /// Returns false while no modules are built, so InitParameters must succeed first; Inited is
    /// set only after WakeUpModules succeeds.
    /// </summary>
    public static bool Init()
    {
      if (Inited) return true;
      
      if (ScannerEnv.Modules==null) return false;

      if (Inited) return true;
      if(!WakeUpModules())
        return false;

      Inited=true;
      Env.WriteLine("Scanner initialized");
      return Inited;
    }

    public static bool WakeUpModules()
    {
      string scannerId="No Scanner";
      if (ScannerEnv.Modules==null) return false;

      // Outside emulation, ScannerNotifier must report the scanner ready. In emulation, the id
      // comes from HWDebugging instead of the communication module.
      if (!ScannerNotifier.ScannerReady && !HWDebugging.EmulationMode) return false;

      if (HWDebugging.EmulationMode)
        scannerId = HWDebugging.EmulationScannerID.ToString();
      else
        scannerId=ScannerEnv.Modules.GetCommunicationModule().ScannerId;

      Env.WriteLine("Scanner {0} is on", scannerId);
      // Tilt is switched on whether or not InitializeHardware succeeds; a failure is also recorded
      // in InitializationFailed.
      bool PowerOnOK=ScannerEnv.Modules.InitializeHardware();
      
      // turn tilt on
      ScannerEnv.OpModes.TiltOn(true);

      if (!PowerOnOK) ScannerEnv.Modules.InitializationFailed=true;

      return PowerOnOK;

    }

    public static bool DeviceInit()
    {
      Env.WriteLine("ScannerLib.DeviceInit");
     
      if (ScannerEnv.Modules==null) return false; // properties still not set
     
      try
      {
        // The readiness flag is passed to ScannerEnv.OnDev with a null sender; any exception there
        // is logged with its stack trace and reported as false.
        bool ok=ScannerNotifier.ScannerReady;
        
        ScannerEnv.OnDev(null, ok);

        return ok;
      }
      catch(Exception ex)
      {
        Env.WriteLine("Device init error: "+ex.Message);
        Env.WriteLine(ex.StackTrace);
        return false;
      }
    }

		#endregion

    #endregion

    /// <summary>
    /// Resets the modules before stopping the notifier and unsubscribing OnDev, then clears the Env
    /// stream and error callback.
    /// </summary>
    public static void DeviceClose()
    {
      Reset();

      if (ScannerNotifier.m_Notifier!=null)
      {
        ScannerNotifier.m_Notifier.Stop();
        HWEnv.WriteLine("Removing notifier");
        ScannerNotifier.m_Notifier.OnDeviceChanged -= ScannerEnv.OnDev;
      }
      ScannerNotifier.m_Notifier=null;

      ResetEnv();
    }
    public static void ResetEnv()
    {
      Env.SetStream(TextWriter.Null);
      Env.ErrMessage=null;
    }
    public static String ScannerId
    {
      get {
        if (ScannerEnv.Modules!=null)
          return ScannerEnv.Modules.GetCommunicationModule().ScannerId;
        else
          return null;
      }
    }
    public static void ErrMessage(string m)
    {
			Env.WriteLine(m);
      if (errList!=null) errList.Add(m);
    }
    #region Module Initialisation
		public virtual bool InitParameters(ModuleManagerBuilder mb)
		{

      bool ok=true;

			// Without PrvContent, or with neither emulation nor a connected USB device, nothing is
			// built and true is returned. False comes only from an exception during the build,
			// which is logged.
			if (ScannerEnv.PrvContent!=null)
			{
				if (HWDebugging.EmulationMode || (USBDevice.Instance!=null && USBDevice.Instance.USB!=null && USBDevice.Instance.USB.Connected))
				{
					try
					{
						// instantiate modules
            ScannerEnv.CBUSMap=new CBUSMapper(mb.Manager);

            // Modules must be built in real mode, so emulation is switched off just for this call.
            if (USBDevice.EmulationMode)
            {
              // set mode to real for Framework
              USBDevice.EmulationMode=false;

              try
              {
                ScannerEnv.Modules=mb.InstantiateModules(ScannerEnv.CBUSMap);
              }
              finally
              {
                // restore emulation mode
                USBDevice.EmulationMode=true;
              }
            }
            else
              ScannerEnv.Modules=mb.InstantiateModules(ScannerEnv.CBUSMap);


            // An exception at any later step leaves ScannerEnv.Modules and CBUSMap as already
            // assigned, since the catch only logs and returns false.
            InitCBUSDataStreams();

            // must place before initialize ... 
            PowerDownOnStart();

            ScannerEnv.OpModes=CreateOpModeManager(ScannerEnv.Modules);

            RestoreHWSettings();

            ScannerEnv.OpModes.Initialize();
            Memory.Init();
            ok=true;

					}
					catch(Exception ex)
					{
						Env.WriteLine("Module manager init failed:\n"+ex.Message);
            Env.WriteLine(ex.StackTrace);
            ok=false;
					}
				}
        return ok;
			}
			else
        return true;
		}

    public virtual OperationModeManager CreateOpModeManager(ModuleManager _mm)
    {
      return new OperationModeManager(_mm); 
    }

    /// <summary>
    /// Only when the communication module's digital part is a BY7XModuleBase does each enabled
    /// FBCBUSDataStream block add its station address to DataStream_A; otherwise nothing changes.
    /// </summary>
    protected static void InitCBUSDataStreams()
    {
      FBCommunicationModule m=Scan.Modules.GetCommunicationModule();
      if (m==null) return;
      if (!(m.m_digital is BY7XModuleBase)) return;

      BY7XModuleBase cbM=(m.m_digital) as BY7XModuleBase;
      foreach(FunctionalBlock fb in Scan.Modules.Fblocks.AllBlocks)
      {
        if ((fb is FBCBUSDataStream))
        {
          FBCBUSDataStream dstream=(fb as FBCBUSDataStream);
          if (dstream.FBlockEnabled)
            cbM.DataStream_A.Add(dstream.Station.StationAddress);
        }
      }

    }

    /// <summary>
    /// Each CBUS parameter is soft-set to the value named after its ID in configuration index 0. A
    /// lookup failure is logged and the loop moves on to the next parameter; a missing
    /// configuration leaves every parameter unchanged.
    /// </summary>
    public static void RestoreHWSettings()
    {
      // iterate all CBUS parameters
      Hashtable cbp=ModuleManager.Instance.GetCBUSParameters();

      IPrvConfiguration conf=ScannerEnv.PrvContent.GetConfiguration(ScannerEnv.PrvContent.Config);
      if (conf==null) return;

      foreach(CBUSHParameter oParam in cbp.Values)
      {
        CBUSParams cparam=oParam.ID;
        try
        {
          int val=conf.GetCbusValue(0, cparam.ToString());
          oParam.SoftSet(val);
          IPrvCbusParam cpar=conf.GetCbusParams(0, cparam.ToString());
        }
        catch(Exception ex)
        {
          Env.WriteLine("CbusValue Error"+ex.Message);
        }
      }
    }
    
    /// <summary>
    /// Lets the power converter power down on application start
    /// </summary>
    protected static void PowerDownOnStart()
    {
      // Does nothing when the PowerConverter block is not an IPowerActivator; exceptions are
      // traced, not thrown.
      try
      {
        IPowerActivator pp=ScannerEnv.Modules.Fblocks[FBRole.PowerConverter] as IPowerActivator;
        if (pp==null) return;
        pp.PowerDownOnStart();
      }
      catch(Exception ex)
      {
        LogWin.TraceError(ex);
      }
    }

    


		#endregion
  }
}
