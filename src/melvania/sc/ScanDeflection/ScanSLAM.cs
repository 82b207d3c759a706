using System;
using System.IO;
using System.Text;
using System.Threading;
using melvania.lib;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.lib.Streaming;
using melvania.lib.StreamFormats;
using melvania.sc.HWCameras;

using norlania.lib.math;
using norlania.lib.math.scan;
using melvania.sc.Deflection;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using melvania.sc.ScanStreaming;
using melvania.sc.SurphBridge;
using System.Net.Sockets;



namespace melvania.sc.ScanDeflection
{
    /// <summary>
    /// Base class for ScanDeflection
    /// </summary>
    public abstract class ScanMirrorStarter : ScanStarterBase
    {

        #region field

        /// <summary>
        /// To print informative exceptions
        /// </summary>
        protected const string cstrLogFmt =

            "Step {0}, MirrorSpeed(RPS)={1:f3}, PanSpeed(RPM)={2:f3}, Sector={3:f0} degrees";

        /// <summary>
        /// The current area index in the whole scan sphere. Should be relative to zero
        /// </summary>
        protected int m_iarea;

        

        
        /// <summary>
        /// An array of [pys.Count][ 4 ] each contains the starting and ending pan and the
        /// mirror/pan of a rectangle area
        /// </summary>
        protected double[][] m_areas;

        /// <summary>
        /// The index of the first calibration section to scan
        /// </summary>
        protected static int FirstCalibr = -1;

        #endregion

        /// <summary>
        /// Build an object
        /// </summary>
        protected ScanMirrorStarter()
        {
        }

        /// <summary>
        /// Start the mirror motor
        /// </summary>
        /// <returns>the timestamp to wait until starting the pan</returns>
        protected abstract TimeStamp StartMotors();

        #region protected methods

        /// <summary>
        /// Stop and close the scan
        /// </summary>
        protected abstract void EndScan();


        /// <summary>
        /// Hook called after each scan section with the pass index and the area index of the loop;
        /// ScanSLAMStarter leaves it empty.
        /// </summary>
        public abstract void OnAfterScanSection(int idx, int iarea);

        #endregion

        #region Helper
        
        /// <summary>
        /// Invoked through CommunicationModuleHelper.OnIsoStartCall while ScanSection streams, so
        /// an override runs on the streaming side and should return once the motion it requests is
        /// under way.
        /// </summary>
        protected abstract void OnStartIso();


        #endregion

        #region Properties

        /// <summary>
        /// Defaults to true; ScanSphericalStarter stops the mirror after the scan only when it is set,
        /// ScanSLAMStarter always stops and powers down the mirror.
        /// </summary>
        bool _stopMirrorAfterScan = true;
        public bool StopMirrorAfterScan
        {
            get { return _stopMirrorAfterScan; }
            set { _stopMirrorAfterScan = value; }
        }
        #endregion

        #region static methods

        /// <summary>
        /// This will force a call to the scan data and update the HDens and the VDens
        /// This should be done before calling Areas.GetConicBounds
        /// </summary>
        /// <param name="_spd">the scan data</param>
        public static void UpdateSCalc( SphericalScanData _spd )
        {
            // The configuration parameters must be pushed into ConfigData before
            // UpdateDensBySpeed, because the densities are derived from that configuration.
            ConfigModeParams cp =
                ScannerEnv.OpModes.GetConfigParams( _spd.Configuration );
            _spd.ConfigData.SetData( cp );
            _spd.UpdateDensBySpeed();
        }

        #endregion

        #region static nethods

        /// <summary>
        /// Helper method
        /// </summary>
        /// <returns>the current laser aggregate</returns>
        protected ILaserAggregate GetLaserAggregate()
        {
            // Every laser command in this class goes through this accessor, so the aggregate is
            // fetched again on each call rather than cached.
            return modules.GetlaserAggregate();
        }
        #endregion

        #region JobControl interface

        /// <summary>
        /// Called before the starting of a scan section
        /// </summary>
        /// <param name="_ch">the scan stream</param>
        public override void OnBeforeScanSection( ChainSegment _ch)
        {
            // Only a FastScanChainSegment is kept; any other segment type, or null, leaves the
            // previous m_ch untouched so its statistics can still be printed on stop.
            FastScanChainSegment ch = _ch as FastScanChainSegment;
            if( ch == null)
            {
                return;
            }
            m_ch = ch;
        }

        #endregion

        #region Starter methods
        /// <summary>
        /// To be called at the end of a SLAM scan to check if all index errors are Zero
        /// </summary>
        protected void ChkMirrorIndexErrors()
        {
            // Reports any index error on the mirror encoder; EndScan calls this before the mirror
            // is powered down, while the encoder state is still live.
            IMirrorAxis mir = Scan.Modules.GetMirrorAxis();
            IEncoder enc = mir.Encoder;
            
            enc.CheckIndexError( "Mirror" );
        }

        /// <summary>
        /// Switch the Lasers on according to _Config
        /// </summary>
        protected override void LaserScan()
        {
            this.GetLaserAggregate().LaserScan();
        }

        protected void StopMirrorMotor()
        {
            // Lasers go idle and are checked invisible before the mirror stops, so a beam is never
            // left on a mirror that has stopped turning.
            GetLaserAggregate().LaserIdle();
            GetLaserAggregate().LaserCheckInvisible();
            IDeflectionScan deflSys = modules.DeflectionSystem();
            
              
            deflSys.MirrorAxis.Stop( );
            deflSys.MirrorAxis.PowerDown();
        }

        
        protected void StartMotorsWithTemperatureCheck()
        {
             // In emulation no motor is started and no temperature is read or logged.
             if( HWDebugging.EmulationMode)
             {
                return;
             }
            StartMotors();
           
            // Temperatures are read after the motors are started, and are written to the scan file
            // as T_BEFORE before the overheat check.
            double[] thermo = modules.m_TSManager.GetThermo();
            ScanWriter.NoteThermo("T_BEFORE", thermo);
            if( overheat != null && overheat.CheckAndNotify(thermo))
            {
                // On overheat the mirror is stopped first and the overheat handler is signalled
                // afterwards; the scan thread itself is not ended here.
                StopMirrorMotor();
                overheat.Signal();
            }
        }
        #endregion

        /// <summary>
        /// Abort all the scan phases.
        /// 
        /// The lasers are stopped, the motors are stopped and the thread has returned
        /// when this function exits
        /// </summary>
        public override void AbortScan()
        {
            // AbortScan mirrors StopScan step for step, except that the deflection system is
            // aborted rather than stopped. Each hardware step has its own try so that one failure
            // does not skip the steps after it.
            try
            {
                this.SetStopRequest();

                // When called from the scan thread itself only the stop flag is set; the rest
                // would join this same thread and wait on itself.
                if( Thread.CurrentThread == this.MyThread)
                {
                    return;
                }

                try
                {
                    StopStreaming();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in AbortScan-StopStreamin***" + ex.Message);
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in AbortScan-StopStreamin***" + ex.ToString() );

                }

                // Without a ready USB device, and with no file streaming, lasers and motors cannot
                // be reached. The finally block still raises the Stop event, and the thread is
                // still joined.
                if( !HWDebugging.UseFileForStreaming() && !USBDevice.Instance.Ready)
                {
                    return;
                }

                try
                {
                    GetLaserAggregate().LaserReset();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in StopScan-LaserReset***" + ex.ToString() );
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in StopScan-LaserReset***" + ex.ToString() );
                }


                try
                {
                    // stop motors
                    modules.DeflectionSystem().AbortScan();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in StoptScan-DeflectionStopScan***" + ex.Message);
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in StoptScan-DeflectionStopScan***" + ex.ToString() );
                }
            }
            catch( System.Exception ex)
            {
                LogWin.Default.LogEx.WriteLine(
                    "***Exception in StopScan-***" + ex.Message);
                HWEnv.ErrorLog.WriteLine(
                    "***Exception in StopScan-***" + ex.ToString() );

            }
            finally
            {
                // Raised on every path through the try, including the early returns, so listeners
                // always receive a Stop event.
                this.RaiseEventScanSectionCompleted( new ScanPhaseEventArgs( ScanPhaseEvent.Stop,
                    "Scan Stopped", m_scanData.ScanFileName ) );
                
                LogWin.Default.LogEx.WriteLine("***Scan stopped***");
            }

            // especially for the scan manager
            while( this.MyThread != null && this.MyThread.IsAlive)
            {
                // Guards against joining the current thread, which would never finish.
                if( Thread.CurrentThread == this.MyThread)
                {
                    return;
                }
                // Waits on the current thread in 200 ms slices, so the loop polls until the scan
                // thread has ended.
                Thread.CurrentThread.Join(200);
            }
            // Statistics are printed only after the scan thread has finished, so the segment is no
            // longer being written.
            if( this.m_ch != null)
            {
                this.m_ch.PrintStatistics( Env.log );
            }

        }

        /// <summary>
        /// Stop and close the scan
        /// </summary>
        public override void StopScan()
        {
            /*
                causes the background thread to end in a clean way
             */
            try
            {
                // Same order as AbortScan: set the stop flag, stop streaming, reset the lasers,
                // then stop the motors.
                this.SetStopRequest();

                if( Thread.CurrentThread == this.MyThread)
                {
                    return;
                }

                try
                {
                    StopStreaming();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in AbortScan-StopStreamin***" + ex.Message);
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in AbortScan-StopStreamin***" + ex.ToString() );

                }

                if( !HWDebugging.UseFileForStreaming() && !USBDevice.Instance.Ready)
                {
                    return;
                }

                try
                {
                    GetLaserAggregate().LaserReset();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in StopScan-LaserReset***" + ex.ToString() );
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in StopScan-LaserReset***" + ex.ToString() );
                }


                try
                {
                    // stop motors
                    modules.DeflectionSystem().StopScan();
                }
                catch( System.Exception ex)
                {
                    LogWin.Default.LogEx.WriteLine(
                        "***Exception in StoptScan-DeflectionStopScan***" + ex.Message);
                    HWEnv.ErrorLog.WriteLine(
                        "***Exception in StoptScan-DeflectionStopScan***" + ex.ToString() );
                }
            }
            catch( System.Exception ex)
            {
                LogWin.Default.LogEx.WriteLine(
                    "***Exception in StopScan-***" + ex.Message);
                HWEnv.ErrorLog.WriteLine(
                    "***Exception in StopScan-***" + ex.ToString() );

            }
            finally
            {
                this.RaiseEventScanSectionCompleted( new ScanPhaseEventArgs( ScanPhaseEvent.Stop,
                    "Scan Stopped", m_scanData.ScanFileName ) );

                LogWin.Default.LogEx.WriteLine("***Scan stopped***");
            }

            // especially for the scan manager
            while( this.MyThread != null && this.MyThread.IsAlive)
            {
                if( Thread.CurrentThread == this.MyThread)
                {
                    return;
                }
                Thread.CurrentThread.Join(200);
            }

            if( this.m_ch != null)
            {
                this.m_ch.PrintStatistics( Env.log );
            }
        }

        /// <summary>
        /// Close the shutter should be supplied by the derived class
        /// </summary>
        /// <param name="cse">the calibration section params</param>
        /// <param name="st">the timestamp to wait</param>
        protected override void CloseShutter(
            CalibrSect cse, TimeStamp st)
        {
            // The shutter is emulated by switching the lasers into calibration mode; cse and st
            // are not used here.
            this.GetLaserAggregate().LaserCalibrate();
        }

    
        #region for scan

        /// <summary>
        /// Get the scan areas shifted in pan
        /// </summary>
        /// <param name="dp">the pan shift in degrees</param>
        /// <returns>the areas, copied only if they are shifted</returns>
        protected double[][] GetAreasArray( double dp)
        {
            // The shared m_areas is returned uncopied when no shift applies, so callers must not
            // modify the result.
            double[][] areas = m_areas;
            // A shift that is a whole multiple of 360 degrees counts as no shift; only a remainder
            // above 0.1 degree causes a copy. For example, 720 gives the original array back,
            // while 10 gives copies with both pan bounds raised by 10.
            if( Math.Abs( MyMath.RFraction( dp, 360)) > 0.1)
            {
                int count = areas.GetLength(0);
                areas = new double[count][];
                for( int i = 0; i < count; i++)
                {
                    areas[i] = (double[])m_areas[i].Clone();
                    areas[i][0] += dp;
                    areas[i][1] += dp;
                }
            }
            return areas;
        }

        /// <summary>
        /// This call executes the scanning sequence
        /// The mirror motor and the laser(s) are supposed to be turned on at this time
        /// </summary>
        /// <param name="bStart">the start flag of the calibration</param>
        /// <param name="idx">The pass idx, 0-mirror, 1-pan</param>
        /// <param name="FalseOnly">
        /// if true the calibration concerns the VFALSE segment only. This
        /// can happen in H25</param>
        protected void ScanCalibration( bool bStart, int idx, bool FalseOnly)
        {
            TextWriter log = LogWin.Default.LogEx;
            TextWriter logLog = LogWin.Default.Log;
            RecType rt = RecTypes.CalibTypeMFC( idx, bStart);
            if( this._savePrecomputedStream)
            {
                rt = RecTypes.CalibTypePrecomputed( idx, bStart);
            }
            double[][] ar = GetAreasArray(0);
            log.WriteLine("Scanning calibration section for pass {0} .", idx);
            log.Flush();
            // With FalseOnly, only the section numbered -1 is scanned; otherwise the loop runs
            // from FirstCalibr up to and including section 0.
            int iLastCalibr = FalseOnly ? -1 : 0;
            DateTime tScan = DateTime.Now;

            // FirstCalibr is static, so it is shared by every starter. It starts at -1 and is set
            // to 0 after the first calibration, so later runs skip section -1.
            for( int iCalibr = FirstCalibr; iCalibr <= iLastCalibr; iCalibr++)
            {
                try
                {
                    StreamScanHelper hlp = Scan.OpModes.Helper;
                    // rType is offset by the section number, so section -1 and section 0 are
                    // recorded as adjacent record types.
                    ScanRecordParams pars = new ScanRecordParams
                    {
                        len = (ulong)this.CalibLength,
                        time = this.calibTime,
                        rFile = this._scanWriter.recfile,
                        rType = rt + iCalibr,
                        SlowProcess = this._procBuf,
                        areas = ar,
                        VRes = ScanInfo.VRes,
                        HRes = ScanInfo.HRes,
                        CheckPanOptions = ScanInfo.CheckPan,
                        ScanTermination = ScanTerminationOptions.Communication,
                        IsMaint = this.IsMaint,
                        EnableProgress = false
                    };

                    StreamingReceive(pars,hlp, false );

                    this.RaiseEventScanSectionCompleted( 
                        new ScanPhaseEventArgs( ScanPhaseEvent.CalibrationEnd, 
                        "Calibration section completed: " + idx, m_scanData.ScanFileName) );
                }
                catch( System.Exception ex)
                {
                    log.WriteLine("Calibration Section Exception pass {0}: {1}", idx, ex.Message);
                    throw;
                }
                finally
                {
                    IMCBspModule mod = Scan.Modules.GetCommunicationModule().m_digital;
                    PrintLVDS( mod );
                }
            }
            FirstCalibr = 0;
            logLog.WriteLine("Calibr sect {0} sec", ElapsedSeconds( tScan));
            
        }

        /// <summary>
        /// Do calibration with mirror
        /// </summary>
        /// <param name="idx">the index of the segment: mirror-0, Atenna-1</param>
        /// <param name="cse">the parameters of the calibration</param>
        /// <param name="bStart">open on true</param>
        /// <param name="FalseOnly">
        /// if true the calibration concerns the VFALSE segment only. This
        /// can happen in H25</param>
        /// <param name="st">the timestamp to wait</param>
        /// <returns>false if cancelled</returns>
        protected bool DoCalibration( int idx, 
            CalibrSect cse, bool bStart, bool FalseOnly,
            TimeStamp st)
        {
            // A FalseOnly calibration is only needed while section -1 has not yet been scanned;
            // after that it is a no-op that still reports success.
            if( FalseOnly && FirstCalibr >= 0)
            {
                return true;
            }
            CloseShutter( cse, st );
            if( m_Cancel )
                return false;
            ScanCalibration( bStart, idx, FalseOnly );
            if( m_Cancel )
                return false;
            return true;
        }
        #endregion

        #region AreaParams
        
        // Note that the data HSpeed, VSpeed, HDens & VDens should
        // be set if the alignment is used
        /// <summary>
        /// Create the header info of a scan
        /// </summary>
        /// <param name="_spd">the scan data</param>
        /// <returns>the header info</returns>
        protected static ScanHeaderInfo CreateScanHeaderInfo(
            SphericalScanData _spd )
        {

            // HDens and VDens must be refreshed from the configuration before they are copied into
            // the header.
            UpdateSCalc( _spd );

            double minPos, maxPos;
            SphericalAreas ar = _spd.Areas;
            
            SphericalAreas.GetPanRange(
                ar.m_PanSegs, out minPos, out maxPos);

            

            return new ScanHeaderInfo(

                ScannerEnv.GetVersion(),
                _spd.HDens, _spd.VDens,
                minPos,
                maxPos,
                _spd.Areas.GetRectangles() );
        }
        #endregion AreaParams

        protected static bool PrepareScannerRun( SphericalScanData _spd )
        {
            
            try
            {
                ScannerEnv.OpModes.SetConfigurationX( _spd.Configuration );
                // The frequency is set to 0 after the configuration is applied and before
                // PrepareForScan. Any exception is traced and reported as false.
                Scan.OpModes.SetFreq( 0);
                Scan.OpModes.PrepareForScan();
                return true;
            }
            catch( System.Exception ex)
            {
                LogWin.TraceError( ex );
                return false;
            }
        }


    }


    /// <summary>
    /// Represents both Pan and Mirror scan
    /// </summary>
    public class ScanSLAMStarter : ScanMirrorStarter
    {
        #region fields
        /// <summary>
        /// the socket thet controls synchronization with calibration.
        /// </summary>
        public System.Net.Sockets.Socket m_Socket;

        #endregion

        #region construction

        /// <summary>
        /// Build the mirror scan in the absence of calibration
        /// </summary>
        /// <param name="_spd">the scan data </param>
        public ScanSLAMStarter(SphericalScanData _spd) 
        {

            // Only the scan data is stored here; ScanInfo and ScanWriter are set by
            // GetMobileScanStarter after construction.
            this.m_scanData = _spd;
        }

        #endregion
        

        #region overrides

        /// <summary>
        /// The main run procedure executed in a separate thread
        /// </summary>
        /// <param name="_spd">the scan data</param>
        /// <returns>true if OK </returns>
        public override bool Run(SphericalScanData _spd)
        {
            TextWriter log = LogWin.Default.Log;
            DateTime tStart = DateTime.Now;
            DateTime tPrepare = DateTime.Now;
            try
            {
                this.m_Cancel = false;
                // The thread is recorded so that StopScan and AbortScan can tell when they are
                // called from inside the scan and can join it otherwise.
                this.m_tread = Thread.CurrentThread;

                RaiseEventOnStartScan();

                // Index errors are checked once before the scan and again in EndScan, at the end
                // of the scan.
                this.ChkMirrorIndexErrors();

                tPrepare =  DateTime.Now;

                string strOperatorName;

                ExtractConfigurationInformation( out strOperatorName);
                this.ScanWriter.SaveParameters();
                
                // Parameters are saved before the motors start, and the motors start before the
                // scan clock tStart.
                StartMotorsWithTemperatureCheck();

                tStart = DateTime.Now;

                // set the m_procBuf if it is not set.
                if( this.ProcBuf == null)
                {
                    this.ProcBuf = new C7ProcBuffersV2( 1);

                }
                this.OpManager.SetPassIdx( 0);

                DateTime tProc2 = DateTime.Now;
                // PrepareForScanStart is given pass index 0, which is set just above.
                TimeStamp prepareTimeStamp = this.OpManager.PrepareForScanStart();
                log.WriteLine("PrepareForScanStart {0:F3} sec", ElapsedSeconds( tProc2));


                StreamScanHelper hlp = this.OpManager.Helper;


                IMCBspModule mod = ModuleManager.Instance.GetCommunicationModule().m_digital;
                BA_BBUS_Module bus = mod.LVDS as BA_BBUS_Module;
                if( bus != null && !HWDebugging.EmulationMode)
                { 
                    mod.InitSignals();

                }


                Env.WriteLine("Start Scan" );
                
                // With pure emulation and no stream file nothing is scanned; m_Cancel stays false
                // and the run reports success.
                if( !HWDebugging.EmulationMode || HWDebugging.UseFileForStreaming())
                {
                    // scanning
                    this.m_Cancel = RunLoop( this.m_scanData.CalibrationOptions, prepareTimeStamp, hlp);
                }

            }
            catch( System.Exception ex)
            {
                Env.WriteLine( "Error: " + ex.Message + "\n" + ex.StackTrace);
                LogWin.Default.LogEx.WriteLine("Error: " + ex.Message);
                LogWin.Default.LogEx.Flush();

                // On error this returns false even though the finally block still calls EndScan
                // and may call OnEndScan.
                return false;
            }
            finally
            {
                DateTime tStopScan = DateTime.Now;
                try
                {
                    EndScan();
                }
                catch( System.Exception ex)
                {
                    Env.WriteLine( "Error in EndScan: {0}", ex);

                }
                LogPostScanData( tStart, tPrepare, tStopScan);


                // OnEndScan runs only when the scan was not cancelled; EndScan always runs.
                if( !this.m_Cancel)
                {
                    OnEndScan();
                }
                else
                    RaiseEventScanSectionCompleted( new ScanPhaseEventArgs( ScanPhaseEvent.ScanInterrupted, "Scan Stopped", m_scanData.ScanFileName ) );

                this.m_tread = null;

                

            }


            return !m_Cancel;

        }

       
        /// <summary>
        /// Calibration followed by the scan section
        /// </summary>
        /// <param name="cse">the calibration options</param>
        /// <param name="st">the timestemp to wait before starting motors and lasers</param>
        /// <param name="_Helper">the current scan  prepared for scan by 
        /// OpModeCodes.PrepareForScanStart</param>
        /// <returns>the scaning cancel request</returns>
        protected bool RunLoop(
            CalibrSect cse, TimeStamp st, StreamScanHelper _Helper )
        {
            // When the calibration is not placed before the scan (bStart false), only the VFALSE
            // section is calibrated up front.
            bool bStart = CalSecH.Before( cse );

            if( !HWDebugging.EmulationMode && 
                !DoCalibration( 0, cse, true, !bStart, st))
            {
                // skip starting pass
                return true;
            }

            // A cancel during the calibration returns true (cancelled) before any data is scanned.
            this.ScanSection( _Helper );
            
            if( m_Cancel)
            {
                return true;
            }

            return false;
            
        }
        #endregion

        #region protected methods

        /// <summary>
        /// ScanLoop
        /// </summary>
        /// <param name="_Helper">the current scan  prepared for scan by 
        /// OpModeCodes.PrepareForScanStart
        /// </param>
        /// <returns>false if cancelled</returns>
        public bool ScanSection( StreamScanHelper _Helper )
        {

            try
            {

                // switch the lasters on according to Config
                this.LaserScan();
                IMCBspModule mod = Scan.Modules.GetCommunicationModule().m_digital;
                RecType rtype = RecTypes.WorkTypeMFC( 0);
                if( this.SavePrecomputedStream)
                {
                    rtype = RecTypes.WorkPrecomputed(0);
                }
                try
                {
                    if( m_Cancel )
                    {
                        return false;
                    }

                    // These hooks are static, so only one scan section may stream at a time. Only
                    // the start hook is cleared in the finally block.
                    CommunicationModuleHelper.OnIsoStartCall = this.OnStartIso;
                    CommunicationModuleHelper.OnIsoStopCall = this.OnStopIso;

                    string streamFile = null;

                    if( HWDebugging.UseFileForStreaming())
                    {
                        streamFile = HWDebugging.EmulationC3DFile;
                    }

                    // len and time are 0 with HitCount termination, so the length of the recording
                    // is decided by hit count, not by a size or a duration.
                    ScanRecordParams pars = new ScanRecordParams
                    {
                        len = 0,
                        time = 0,
                        rFile = this.ScanWriter.recfile,
                        rType = rtype,
                        prStart = 0,
                        prEnd = 0,
                        VRes = ScanInfo.VRes,
                        HRes = ScanInfo.HRes,
                        SlowProcess = ProcBuf,
                        PanStart = 0,
                        PanEnd = 0,
                        areas = GetAreas( 45.0 ),

                        EnableProgress = false,
                        ScanTermination = ScanTerminationOptions.HitCount,
                        IsMaint = IsMaint,
                        CheckPanOptions = this.ScanInfo.CheckPan,
                        UseAbsoluteAzimuth = ScanInfo.UseAbsoluteAzimuth,
                        ParkingPosition = ScanInfo.ParkingPosition,
                        UseParkingPosition = true,
                        sFromFile = streamFile
                    };
                    pars._encData = this.OperationModeManager.GetEncoderData();

                    // calculate the starting pan index
                    int idxStart = pars._encData.ZeroPanIndex;

                    // Both values are raw encoder counts; dividing them by PanUnitsPerDegree
                    // converts them to degrees for the log.
                    HWEnv.WriteLine(
                        "ScanSection: Azimuth Index {0:F5} deg, Parking Pos {1:F5} deg",
                        idxStart / ScanFileHeader.PanUnitsPerDegree,
                        pars.ParkingPosition / ScanFileHeader.PanUnitsPerDegree);


                    

                    StreamingReceive( pars, _Helper, true );
                    if( m_Cancel )
                    {
                        return false;
                    }
                }
                finally
                {
                    CommunicationModuleHelper.OnIsoStartCall = null;
                    PrintLVDS( mod );
                }

            }
            finally
            {
                RaiseEventScanSectionCompleted( new ScanPhaseEventArgs( 
                    ScanPhaseEvent.Data, 
                    "Stop Scan requested", m_scanData.ScanFileName ) );
            }
            // Resetting the static FirstCalibr means later calibrations skip section -1, even when
            // streaming fails.
            FirstCalibr = 0;
            return !m_Cancel;
        }

        /// <summary>
        /// No operation for this class
        /// </summary>
        /// <param name="idx">the current index</param>
        /// <param name="iarea">the current area of the loop</param>
        public override void OnAfterScanSection( int idx, int iarea)
        {

        }
        /// <summary>
        /// return the current part of the scan
        /// </summary>
        /// <param name="_supportAngle">the angle hidden by the support</param>
        /// <returns>the areas of the scan</returns>
        public double[][] GetAreas(double _supportAngle)
        {

            // One area only: pan runs -2520..2520 degrees, which is seven turns each way, and the
            // mirror runs from _supportAngle to 360-_supportAngle. With 45 this gives 45..315,
            // which masks the support.
            return new double[][] 
                { 
                    
                    new double[] 
                    {
                        -2520, 2520, 
                        _supportAngle, 360 - _supportAngle

                    }
                    
                };
        }



        #endregion

     

        #region Starter methods
        /// <summary>
        /// Start continuous scan of 360deg in azimuth
        /// </summary>
        /// <returns>the timestamp to wait until starting the pan</returns>
        protected TimeStamp StartContinuousScan( )
        {
            IDeflectionScan nms = modules.DeflectionSystem();
            ISphericalInfoProvider ip = ScanInfo;
            
            double mirSpd = ip.MirrorSpeed;
            // The mirror is only brought up to speed here; the pan and lasers are not touched. The
            // returned zero timestamp means no wait.
            nms.MirrorAxis.SpeedUp( mirSpd  );
            return TimeStamp.Zero;
        }

        #endregion

        /// <summary>
        /// The ioscontroller script has requested a restart
        /// </summary>
        protected override void OnStartIso()
        {
            TimeStamp tsm = StartContinuousScan();
            tsm.Wait();
        }


        /// <summary>
        /// The ioscontroller script has requested a stop
        /// </summary>
        protected void OnStopIso()
        {

            IAzimuthAxis pan = ModuleManager.Instance.GetPanAxis();
            if( pan != null)
            {
                HWEnv.Log.WriteLine(
                    "StopIso at position {0} ", pan.GetPosition());
            }
        }


        protected override void EndScan( )
        {
            ChkMirrorIndexErrors();
            this.StopMirrorMotor();
        }

        #region Methods

        /// <summary>
        /// Start the mirror motor
        /// </summary>
        /// <returns>the timestamp to wait until starting the pan</returns>
        protected override TimeStamp StartMotors( )
        {

            IDeflectionScan nms = modules.DeflectionSystem();


            IAzimuthAxis pan = Scan.Modules.GetPanAxis();
            IMirrorAxis mir = Scan.Modules.GetMirrorAxis();

           
            mir.ResetCancel();

            mir.PowerUp();
            // The mirror is started before the pan, and the lasers are switched on only once both
            // axes have been commanded. The pan is optional.
            mir.SpeedUp( ScanInfo.MirrorSpeed, mir.AccelerationRps );
            if( pan != null)
            {
                pan.ResetCancel();
                pan.PowerUp();
                pan.SpeedUp( ScanInfo.PanSpeed, pan.Acceleration );
            }
            this.LaserScan();
            OperationModeManager.CMEAS();
    
            return TimeStamp.Zero;
        }

        /// <summary>
        /// Standard method
        /// </summary>
        /// <param name="_spd">the scan starter data</param>
        /// <param name="_rf">a standard recording file needed by the ScanWriter</param>
        /// <returns>the starter, or null if the scanner could not be prepared</returns>
        public static ScanSLAMStarter GetMobileScanStarter( 
            SphericalScanData _spd, IRecFile _rf)
        {
            ScanMirrorStarter.UpdateSCalc(_spd);
            // The header uses the same ±2520 degree pan range as GetAreas, so the header and the
            // streamed areas agree.
            ScanHeaderInfo shi = new SLAMScanHeaderInfo(
                ScannerEnv.GetVersion(),
                _spd.HDens, _spd.VDens,
                -2520,
                2520);

            ScanSLAMStarter rez = new ScanSLAMStarter( _spd );
            rez.ScanInfo = new SphericalScanInfoEx( _spd); 



            rez.ScanWriter = new ScanWriterN( _rf );
            rez.ScanWriter.Params = shi;
            
            // Returns null when the configuration could not be applied, even though the starter
            // has already been built.
            bool bOk = PrepareScannerRun( _spd );
            if( bOk )
                return rez;
            else
                return null;
        }

        #endregion



        protected override void AttachLogToScan()
        {
          
        }


    }

    /// <summary>
    /// The calculator of times and compressions
    /// </summary>
    public class SphPointStreamCalculator
    {
        /// <summary>
        /// m_fc and the window lengths feed every rate below; DataRate = m_fc / window length, so
        /// 80 / 392 ≈ 0.204.
        /// </summary>
        double m_fc = 80;
        int m_WindowLength = 392;

        int m_WindowLength2;
        /// <summary>
        /// The pattern encoder setting of C3DMotherBdEx
        /// </summary>
        int 
             m_PEnc;
        /// <summary>
        /// The measure encoder setting of C3DMotherBdEx
        /// </summary>
        int
             m_MEnc;

        /// <summary>
        /// Constants 
        /// </summary>
        public const double EncPeriodMin = 51.440329218106996;
        /// <summary>
        /// Constants 
        /// </summary>
        public const double EncPeriodMax = 565.8436213991769;


        /// <summary>
        /// Build the calculator
        /// </summary>
        /// <param name="quartz">the quartz frequency</param>
        /// <param name="penc">the pattern encoder setting</param>
        /// <param name="menc">the measure encoder setting</param>
        public SphPointStreamCalculator(double quartz, int penc, int menc)
        {
            m_fc = quartz;
            m_PEnc = penc;
            m_MEnc = menc;
        }


        public void UpdateCfg( CONVMODE cm, int wl, int wl2)
        {
            this.m_cm = cm;
            m_WindowLength = wl;
            this.m_WindowLength2 = wl2;
        }
        /// <summary>
        /// Called before actual calculations, to set the resolution explicitly
        /// </summary>
        /// <param name="_HDens"></param>
        /// <param name="_VDens"></param>
        public void SetDens( double _HDens, double _VDens )
        {
            this.HDens = _HDens;
            this.VDens = _VDens;
        }
        /// <summary>
        /// Read only property, points per sequence.
        /// </summary>
        public double DataRate
        {
            get
            {
                // Integer window length divides a double, so there is no integer truncation. A
                // window length of 0 gives infinity.
                return m_fc / this.m_WindowLength;
            }
        }

        /// <summary>
        /// TIme in seconds delay between
        /// </summary>
        public double T0
        {
            // Equal to 1 / (HSpeed × 360).
            get { return 1 / HSpeed / 360; }
        }

         /// <summary>
        /// Points per Vertical Pan
        /// </summary>
        public double VPoints
        {
            get
            {
                return this.VDens * 360;
            }
        }
        

        /// <summary>
        /// This is typically close to, but not exactly equal to the visual speed
        /// The visual speed could be different in the following two cases/
        /// 1. If WL_max > NWL_max then activeness is less then 1
        /// 2. If the number of points per vertical pan is less than
        /// the masking frequency. Masking frequency is 
        /// 	MFreq = NW / WL_MAX. This occurs when the scan time is
        /// 	very short i.e. < 0.5-2 sec.
        /// 
        /// </summary>
        public double VSpeed
        {
            // The 1e6 factor scales DataRate into points per second; VPoints = VDens × 360. HDens
            // and VDens must be set through SetDens first, or the result is a division by zero.
            get { return 1e6 * this.DataRate / this.VPoints; }
        }
        /// <summary>
        /// The horizontal speed
        /// </summary>
        public double HSpeed
        {
            get { return VSpeed / (this.HDens * 360 ); }
        }

        double HDens, VDens;

        CONVMODE m_cm;



        /// <summary>
        /// before compression
        /// </summary>
        public long Size0PerDeg
        {
            get
            {
                // Points in one degree of pan times MFBPP, the bits per point estimated for the
                // current HSpeed.
                return (long)(HDens * VDens * 360*
                    this.MFBPP( HSpeed ));
            }
        }

        /// <summary>
        /// For average, not just one scan line!!
        /// </summary>
        public double FileAvgCompression
        {
            get
            {
                switch( this.m_cm)
                {
                // default(CONVMODE) shares the 1/3.8 ratio with Match2048 and Match1535; any mode
                // not listed counts as uncompressed (1).
                case default(CONVMODE):
                case CONVMODE.Match2048:
                case CONVMODE.Match1535: return 1.0/3.8;
                case CONVMODE.Match1023: return 0.6875;
                case CONVMODE.Match0768: return 1.0/1.4;
                default: return 1;
                }
            }
        }
   


        private double MFBPP( double hspeed)
        {
            double rez = 48;

            switch( this.m_cm)
            {
            // Match2048 and Match1535 return a fixed figure; the other modes add the two window
            // terms below to their base.
            case CONVMODE.Match2048: return 32.0;
            case CONVMODE.Match1535: return 40.0;
            case CONVMODE.Match1023: rez =  16.0;    break;
            case CONVMODE.Match0768: rez = 21.0;  break;
            }

            rez += 12*m_WindowLength / ( EncPeriodMin * m_fc );

            // The pattern-encoder period is clamped to EncPeriodMin..EncPeriodMax, so a very low
            // or very high hspeed cannot blow up the term; hspeed 0 gives infinity, which clamps
            // to the maximum.
            double penc = 1e6/(hspeed*m_PEnc);
            penc = Math.Max( EncPeriodMin, Math.Min(EncPeriodMax, penc));
            rez += 12*m_WindowLength / ( penc*m_fc);
            return rez;
        }
    }
}
