/*
 * Runs a laser, shutter and safety monitor through power-on, scan, calibration, idle and reset,
 * keeping the shutter open except at the start of power-on. Each phase switches the laser and then
 * asks the safety object to confirm the state; mismatches are logged, and only LaserScan returns
 * false on one.
 */
using System;
using melvania.sc.ScanLib;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using IRecorder = melvania.sc.ScanStreaming.IRecorder;

namespace melvania.sc.SurphBridge
{
  /// <summary>
  /// Laser aggregate that leaves the shutter open on idle and calibration
  /// </summary>
  public class FBLaserAggregateNoShutter : FBLaserAggregate
  {
    public FBLaserAggregateNoShutter(ILaser _il, IShutter _ish, IShutter _ircsh, FBLaserSafetyNoDeflection _lsf)
        : base(_il, _ish, _ircsh, _lsf)
    {
      InitOrder=25;
    }
    public override string name()
    {
      return "FBLaserAggregateNoShutter";
    }

    public override bool LaserOnPowerOn()
    {
      ReportLaserState("PowerOn start");
      // switch off laser
      if (m_Laser!=null) m_Laser.Off();

      // close shutter
      if (m_LaserShutter!=null) m_LaserShutter.CloseNoCheck();

      // Null members are tolerated only here; the other phases use m_Laser, m_LaserShutter and
      // m_LaserSafety directly.
      if (m_LaserSafety!=null)
      {
        // The callback is set before OnAppStart runs; a false result is only logged and start-up
        // continues.
        m_LaserSafety.SetPowerParamsCall=new SetPowerParams(OperationModeManager.Instance.SetCBUSConfiguration);

        if (!m_LaserSafety.OnAppStart()) 
          LogWin.Default.LogEx.WriteLine("BX62 Mismatch  before laser switched on, exit application");
      }


      InitFrequency();
      if (m_LaserShutter!=null)
        m_LaserShutter.Open();

      if (m_LaserSafety!=null && !m_LaserSafety.CheckAfterLaserOn()) 
        HWEnv.WriteLine("BX62 Mismatch after laser switched on, exit application");

      ReportLaserState("PowerOn start - after initializing");

      return true;
    }



    /// <summary>
    /// The safety check must pass before the laser goes on; a failed check is logged and the
    /// laser stays off.
    /// </summary>
    public override bool LaserScan()
    {
      StartSound();

      // open laser
      if (!m_LaserSafety.OnBeforeLaserVisible()) 
      {
        Env.WriteLine("BX62 Mismatch, exit application");
        return false;
      }

      // The safety state is reset before the laser goes on, and the shutter is awaited before
      // OnAfterLaserVisible, whose failure is only logged.
      m_LaserSafety.ResetLaserSafety();

      
      m_Laser.On();
      
   
      m_LaserShutter.OpenWait();

      if (!m_LaserSafety.OnAfterLaserVisible()) 
        Env.WriteLine("OnAfterLaserVisible returned false");

      return true;
    }

    /// <summary>
    /// Follows LaserScan's sequence without the OnBeforeLaserVisible gate, so the laser goes on
    /// whatever that check would say.
    /// </summary>
    public override void LaserScanCheck()
    {
      StartSound();

      // open laser
      m_LaserSafety.ResetLaserSafety();

      m_Laser.On();
      
      
      m_LaserShutter.OpenWait();

      if (!m_LaserSafety.OnAfterLaserVisible()) 
        Env.WriteLine("OnAfterLaserVisible returned false");
    }

    
    
    public override bool LaserCalibrate()
    {
      StartSound();

      // switch laser off
      m_Laser.Off();
      
      if (!m_LaserSafety.OnBeforeLaserVisible()) 
        Env.WriteLine("BX62 Mismatch, exit application");
      
      return true;
    }
    public override bool LaserReset()
    {
      // Exceptions from Off are traced so StopSound still runs; the result is always true.
      try
      {
        m_Laser.Off();
      }
      catch (Exception ex)
      {
        LogWin.TraceError(ex);
      }

      StopSound();
      return true;
    }
    
    /// <summary>
    /// As in calibration, only the laser is switched off; the shutter stays open and a failed check
    /// is only logged.
    /// </summary>
    public override bool LaserIdle()
    {
      // switch off laser  
      m_Laser.Off();

      StopSound();

      if (!m_LaserSafety.OnBeforeLaserVisible()) 
        Env.WriteLine("BX62 Mismatch, exit application");
      
      return true;
    }
    public override bool LaserCheckInvisible()
    {

      if (!m_LaserSafety.OnAfterShutterClose()) 
        Env.WriteLine("BX62 Mismatch, exit application");
      
      return true;
    }

    public override bool CheckLaserSafetyFlags()
    {
      return m_LaserSafety.OnAfterScan();
    }

  }

 
}
