/*
 * Runs two kinds of scan on background threads: a static spherical scan that writes to a disk
 * file, and a mobile scan that streams over a TCP socket accepted from a shared data listener.
 * Before either scan runs, its thread calls InitAzimuthPosition, and a true return aborts the scan
 * with a synthetic ScanInterrupted event. Phase events from the scan starter pass through
 * ss_ScanSectionCompleted to the SPHNotificator, which also sets m_inter. Each thread's finally
 * block reads m_inter to choose between interrupted and finished notifications, then closes the
 * scan writer. StopCurrentScan sets m_Cancel, which InitAzimuthPosition and _LocateZeroMark check
 * before moving the pan axis.
 */
using System;
using System.IO;
using System.Threading;
using BsScanApi;
using melvania.sc.SurphBridge;

namespace BsScanApi
{
    /// <summary>
    /// Scanner Class that uses an analog preview channel
    /// </summary>
    public class SLAMScanner : SPHScanner, IBsScanApi.ISLAMScanner
    {
        /// <summary>
        /// On-the-fly processor for the static scan, created again on each static launch. Its
        /// preview becomes m_ScanImage only when the scan options contain Back or opticalSet.
        /// </summary>
        private ProcessOnTheFly m_ppf;

        /// <summary>
        /// Static, so it is shared by every instance. Once one successful InitAzimuthPosition sets
        /// it, later scans in the process skip the index search, parking and full turn. Nothing in
        /// this class clears it.
        /// </summary>
        private static bool AzimuthPositionInitialized;

        
        /// <summary>
        /// Default constructor
        /// </summary>
        public SLAMScanner()
        {
            // MobileMirrorSpeed and MobileAzimuthSpeed are not set here, so they stay 0 until a
            // caller assigns them before LaunchMobileScan.
            MirrorSpeed = 50;
            DecimationFactor = 1;
            MinIntensity = 100;
            MinMirrorAngle = 50;
            ScanToFile = false;
        }

        /// <summary>
        /// Gets or sets the mirror speed.
        /// </summary>
        /// <value>The mirror speed.</value>
        public uint MirrorSpeed { get; set; }

        /// <summary>
        /// Gets or sets the mobile mirror speed.
        /// </summary>
        /// <value>The mobile mirror speed.</value>
        public uint MobileMirrorSpeed { get; set; }

        /// <summary>
        /// Gets or sets the pan speed.
        /// </summary>
        /// <value>The pan speed.</value>
        public double AzimuthSpeed { get; set; }

        /// <summary>
        /// Gets or sets the mobile azimuth speed.
        /// </summary>
        /// <value>The mobile pan speed.</value>
        public double MobileAzimuthSpeed { get; set; }

        /// <summary>
        /// Gets or sets the decimation factor.
        /// </summary>
        /// <value>The decimation factor.</value>
        public uint DecimationFactor { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [false mirror].
        /// </summary>
        /// <value><c>true</c> if [false mirror]; otherwise, <c>false</c>.</value>
        public bool FalseMirror { get; set; }

        /// <summary>
        /// Gets or sets the min intensity.
        /// </summary>
        /// <value>The min intensity.</value>
        public double MinIntensity { get; set; }

        /// <summary>
        /// Gets or sets the min mirror angle.
        /// </summary>
        /// <value>The min mirror angle.</value>
        public double MinMirrorAngle { get; set; }

        /// <summary>
        /// Launches the static scan.
        /// </summary>
        /// <param name="spd">The spd.</param>
        public void LaunchStaticScan(norlania.lib.math.scan.SphericalScanData spd)
        {
            // Static scans use relative azimuth; the mobile path sets this to true instead.
            spd.UseAbsoluteAzimuth = false;
            // m_thread is overwritten on each launch, so only the latest scan thread is tracked.
            // spd is wrapped in an object array because the thread entry takes a single object.
            m_thread = new Thread(_LaunchScanStatic);
            m_thread.Name = "ThreadLaunchStaticScan";
            m_thread.Start(new object[] { spd});
        }

        /// <summary>
        /// Generates the proc for scanlines.
        /// </summary>
        /// <param name="cfg">The CFG.</param>
        /// <returns></returns>
        private melvania.sc.SurphBridge.ProcessOnTheFlyScanBase GenProcForScanlines(
                                            string cfg
            )
        {
            // MinIntensity and MinMirrorAngle are read at call time, so changes made before a
            // launch take effect for that launch.
            return new ProcessOnTheFlyStripes(cfg,MinIntensity,MinMirrorAngle);
        }

        /// <summary>
        /// Launches the mobile scan.
        /// </summary>
        /// <returns></returns>
        public bool LaunchMobileScan()
        {
            // Any exception during setup, including while accepting the socket, is logged and
            // turns into a false return; the scan thread is then never started.
            try
            {
                norlania.lib.math.scan.SphericalScanData spd = new norlania.lib.math.scan.SphericalScanData();
                {
                    spd.VSpeed = MobileMirrorSpeed;
                    var pan = melvania.sc.SurphBridge.Scan.Modules.GetPanAxis();
                    // Returning here happens before the data socket is accepted, so no client
                    // connection is consumed.
                    if (pan == null)
                    {
                        melvania.lib.HWEnv.HWEnv.WriteLine("***Null azimuth axis");
                        return false;
                    }
                    double maxSpeed = pan.GetMaximumSpeed();
                    // Clamps the property itself, not just the scan data. For example, with a
                    // requested speed of 12 and a maximum of 10, both this scan and later launches
                    // use 10.
                    if (MobileAzimuthSpeed > maxSpeed)
                    {
                        melvania.lib.HWEnv.HWEnv.WriteLine("Azimuth Speed {0} exceeds Max {1} - setting to max", MobileAzimuthSpeed, maxSpeed);
                        MobileAzimuthSpeed = maxSpeed;
                    }
                    // The parking encoder position is computed only when a parking position is
                    // specified; otherwise only the log line is written.
                    spd.UseParkingPosition = ParkingPositionSpecified();
                    if (!spd.UseParkingPosition)
                        melvania.lib.HWEnv.HWEnv.WriteLine("****ParkingPosition is not specified");
                    else
                        spd.ParkingPosition = GetParkingPositionEnc();
                    spd.HSpeed = MobileAzimuthSpeed;
                    spd.CheckPan = melvania.lib.Interfaces.PanCheckOptions.noAt0Max;
                    // Options are reset to none before offset is added, so offset is the only
                    // calibration option set, whatever spd held before.
                    spd.m_ScanOptions = norlania.lib.math.scan.ScanCalibrationOptions.none;
                    spd.m_ScanOptions |= norlania.lib.math.scan.ScanCalibrationOptions.offset;
                    spd.DecimationFactor = DecimationFactor;
                    spd.Configuration = melvania.sc.SurphBridge.ScannerEnv.DefaultConfigName;
                }

                melvania.lib.HWEnv.HWEnv.WriteLine("Requesting Data Connection");
                // Blocks the caller until a client connects to the shared data listener, so
                // LaunchMobileScan does not return until then.
                var dataSocket = SurphSLAMService.SurphSLAMServerHelper.m_dataListener.AcceptSocket();
                Console.WriteLine("Data Connected: {0}", dataSocket.RemoteEndPoint);
                melvania.lib.HWEnv.HWEnv.WriteLine("Data Connected: {0}", dataSocket.RemoteEndPoint);
                var ns = new System.Net.Sockets.NetworkStream(dataSocket);
                var cf = new melvania.sc.SurphBridge.RecFileTCP(ns);
                cf.DecimationFactor = (int)DecimationFactor;

                //For display purposes
                spd.CalibrationOptions = ScannerBase.ConvertCalibrOptions(spd.m_ScanOptions);

                // Set after the calibration options are converted and just before the starter is
                // built from spd, so the mobile starter sees absolute azimuth.
                spd.UseAbsoluteAzimuth = true;
                m_ss = melvania.sc.ScanDeflection.ScanSLAMStarter.GetMobileScanStarter(spd, cf);
                // A null starter returns false without starting the thread.
                if (m_ss == null)
                {
                    return false;
                }
                m_ss.SavePrecomputedStream = true;
                m_ss.UseFastScan = true;
                var p = GenProcForScanlines(
                                spd.Configuration
                            );
                // The stripe processor is built from the same configuration name that spd carries.
                m_ss.ProcBuf = p.GetProc();
                m_ss.LogFileName = LogFileName;
                // The as-cast relies on GetMobileScanStarter returning a ScanSLAMStarter. If it
                // does not, the null dereference below is caught and the method returns false.
                var ms = m_ss as melvania.sc.ScanDeflection.ScanSLAMStarter;
                ms.ScanSectionCompleted += new melvania.sc.SurphBridge.ScanListener(ss_ScanSectionCompleted);
                ms.StopMirrorAfterScan = true;
                // The starter gets the accepted socket, together with the network stream wrapped
                // in cf.
                ms.m_Socket = dataSocket;
            }
            catch (Exception e)
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("Exception in Launch Mobile scan {0}", e.Message);
                return false;
            }
            // The thread starts only after setup succeeds, because _LaunchMobileScan reads the
            // m_ss configured above.
            m_thread = new Thread(_LaunchMobileScan);
            m_thread.Name = "ThreadLaunchMobileScan";
            m_thread.Start();
            melvania.lib.HWEnv.HWEnv.WriteLine("Mobile scan launched");
            return true;
        }

        /// <summary>
        /// Will sense if that is a mobile scan
        /// </summary>
        private void _LaunchMobileScan()
        {
            melvania.sc.Deflection.IDeflectionSpherical dsys = null;
            // Clears the flags left by a previous scan or stop, so the finally block judges only
            // this run.
            m_inter = false;
            m_Cancel = false;
            try
            {
                // A true return means initialization failed or was cancelled, so the scan is not run.
                if (InitAzimuthPosition())
                {
                    // The synthetic ScanInterrupted event sets m_inter, so the finally block below
                    // also sends NotifyScanInterrupted.
                    ss_ScanSectionCompleted(new melvania.sc.SurphBridge.ScanPhaseEventArgs(melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted, "Scan Stopped", "unknown"));
                    return;
                }
                // Records the speeds after the clamp in LaunchMobileScan, so an over-limit request
                // shows the maximum used.
                m_ss.ScanInfo.MirrorSpeed = MobileMirrorSpeed;
                m_ss.ScanInfo.PanSpeed = MobileAzimuthSpeed;
                // Passes null because the starter was already built from the scan data in
                // LaunchMobileScan; the static path passes spd instead.
                m_ss.Run(null);
            }
            catch (Exception e)
            {
                melvania.lib.Gen.LogWin.TraceError(e);
                m_tw.WriteLine(e.Message);
            }
            finally
            {
                // Runs whether Run returned or threw: flushes the log, closes any scan writer,
                // then reports the outcome.
                m_tw.Flush();
                if (m_ss != null)
                {
                    var sw = m_ss.ScanWriter;
                    if (sw != null)
                        sw.Close();
                }
                try
                {
                    if (dsys != null)
                        dsys.StopMotorsWait();
                }
                catch (Exception e)
                {

                    m_tw.WriteLine(e);
                }
                if (SPHNotificator.m_sphNotificator != null)
                {
                    // m_inter comes from ss_ScanSectionCompleted on a ScanInterrupted event.
                    // Without it, and with a starter present, the scan is reported as finished.
                    if (m_inter || m_ss == null)
                        SPHNotificator.m_sphNotificator.NotifyScanInterrupted();
                    else SPHNotificator.m_sphNotificator.NotifyScanFinished();
                    m_inter = false;
                }
                // Clears the starter so the next launch cannot use this one.
                m_ss = null;
            }
        }

        /// <summary>
        /// SSs the scan section completed.
        /// </summary>
        /// <param name="e">The eventual error.</param>
        protected override void ss_ScanSectionCompleted(melvania.sc.SurphBridge.ScanPhaseEventArgs e)
        {
            if (SPHNotificator.m_sphNotificator != null)
            {
                // Maps starter phases to notifier calls. ScanInterrupted also maps to
                // NotifyScanFinished here; the interrupted notice itself comes later from the scan
                // thread's finally block through m_inter.
                switch (e.phaseEvt)
                {
                    case melvania.sc.SurphBridge.ScanPhaseEvent.StartScan:
                        SPHNotificator.m_sphNotificator.NotifyScanStarted();
                        break;
                    case melvania.sc.SurphBridge.ScanPhaseEvent.EndScan:
                        SPHNotificator.m_sphNotificator.NotifyScanFinished();
                        break;
                    case melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted:
                        SPHNotificator.m_sphNotificator.NotifyScanFinished();
                        break;
                }
            }
            // Set even when no notifier exists, because the scan threads' finally blocks read it
            // to pick the outcome.
            if (e.phaseEvt == melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted)
                m_inter = true;
        }


        /// <summary>
        /// Initializes the notifiers.
        /// </summary>
        public static void InitializeNotifiers()
        {
            // The scanner library is initialised before the state-change handler is subscribed, so
            // the subscription targets an initialised library.
            melvania.sc.SurphBridge.ScannerLibBase.InitScannerLib();
            melvania.sc.SurphBridge.ScannerNotifier.ScannerStateChanged += new melvania.sc.SurphBridge.ScannerStateListener(ScannerBase.m_scanner_ScannerStateChanged);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [scan to file].
        /// </summary>
        /// <value><c>true</c> if [scan to file]; otherwise, <c>false</c>.</value>
        public bool ScanToFile { get; set; }


        /// <summary>
        /// Scans the progress.
        /// </summary>
        /// <param name="done">The done.</param>
        private void ss_ScanProgress(int done)
        {
            if (SPHNotificator.m_sphNotificator != null)
                SPHNotificator.m_sphNotificator.NotifyScanProgress(done);
        }

        /// <summary>
        /// Stops the current scan.
        /// </summary>
        public override void StopCurrentScan()
        {
            // Set before the base stop runs, so InitAzimuthPosition and _LocateZeroMark, which
            // check m_Cancel, see the request.
            m_Cancel = true;
            base.StopCurrentScan();
        }

        /// <summary>
        /// Gets the pan axis.
        /// </summary>
        /// <returns></returns>
        private static melvania.lib.Interfaces.IAzimuthAxis GetPanAxis()
        {
            // GetDeflection uses an explicit cast, so a deflection system that is not spherical
            // throws InvalidCastException instead of returning null.
            return GetDeflection().PanAxis;
        }

        /// <summary>
        /// Gets the deflection.
        /// </summary>
        /// <returns></returns>
        private static melvania.sc.Deflection.IDeflectionSpherical GetDeflection()
        {
            return (melvania.sc.Deflection.IDeflectionSpherical)Scan.Modules.DeflectionSystem();
        }

        /// <summary>
        /// Gets the parking position enc.
        /// </summary>
        /// <returns></returns>
        public int GetParkingPositionEnc()
        {
            var pan = GetPanAxis();
            // Divides the parking position by 360 to get a fraction of a turn, scales it by the
            // encoder counts per circle, and truncates it through the int cast. For example, 90.0
            // with an EncCircle of 1000000 gives 0.25 × 1000000 = 250000 counts.
            return (int)(pan.AzimuthOutputEncoder.EncCircle * (pan.GetParkingPosition() / 360));
        }

        /// <summary>
        /// Locates the zero mark.
        /// </summary>
        /// <param name="_qret">if set to <c>true</c> [_qret].</param>
        private void _LocateZeroMark(object _qret)
        {
            // In emulation mode it returns before the try, so no zero-mark notification is sent.
            if (melvania.lib.HWEnv.HWDebugging.EmulationMode)
                return;
            bool cancel = false;
            melvania.lib.Interfaces.IAzimuthAxis pan = null;
            // -500 marks the result as not found until the found index replaces it.
            double res = -500;
            try
            {
                // A stop requested earlier ends the search at once; the finally block then reports
                // -500 with cancel set.
                if (m_Cancel)
                {
                    cancel = true;
                    return;
                }
                m_Cancel = false;
                AzimuthIndexSearchInProgress = true;

                // A non-bool argument throws InvalidCastException here, which the catch turns into
                // a cancelled result.
                var qret = (bool)_qret;
                pan = GetPanAxis();
                // Searches for the index first, then lets the deflection system refresh its stored
                // zero index, and only then reads the value to report.
                pan.FindAxisIndex(true);
                // Unlike GetDeflection, this uses an as-cast, so a non-spherical deflection system
                // skips the update instead of throwing.
                var deflection = Scan.Modules.DeflectionSystem() as melvania.sc.Deflection.IDeflectionSpherical;
                if (deflection != null)
                {
                    deflection.UpdatePanZeroIndex();
                }
                res = pan.GetZeroPanIndex();
            }
            catch (Exception e)
            {
                // If GetPanAxis itself threw, pan is still null here and there is nothing to stop.
                if (pan != null)
                    pan.Stop();
                m_tw.WriteLine("Exception in _LocateZeroMark {0} Trace {1}", e.Message, e.StackTrace);
                // Resets the result so that a value read before the failure is not reported as
                // found.
                res = -500;
                cancel = true;
            }
            finally
            {

                // Runs on every path but emulation, which returns before the try, so the notifier
                // always learns the search has ended.
                AzimuthIndexSearchInProgress = false;
                if (SPHNotificator.m_sphNotificator != null)
                {
                    SPHNotificator.m_sphNotificator.NotifyZeroMarkFound(res, cancel);
                }
            }
        }


        /// <summary>
        /// Sets the azimuth and vertical info to ScanWriter
        /// </summary>
        /// <param name="ss">scan starter</param>
        /// <param name="useAbsoluteAngle">if to use absolute angle instead of zero if found</param>
        private void SetAnglesInfo(melvania.sc.ScanDeflection.ScanSphericalStarter ss, bool useAbsoluteAngle)
        {
            var pan = GetPanAxis();
            // -500 is the same not-found value that _LocateZeroMark uses, so ZeroPanIndex is
            // written only once an index has been found. For example, 12.3456 is written as
            // "12.346" with the "f3" format, or as "0.000" when useAbsoluteAngle is true.
            if (pan.GetZeroPanIndex() > -500)
            {
                var vpi = useAbsoluteAngle ? "0.000" : norlania.lib.math.InvDouble.toString(pan.GetZeroPanIndex(), "f3");
                ss.ScanWriter.AddParam("ZeroPanIndex", vpi);
            }
        }

        /// <summary>
        /// Imas the image updated.
        /// </summary>
        private void imageUpdated()
        {
            // Attached as the preview's refresh callback in _LaunchScanStatic.
            if (SPHNotificator.m_sphNotificator != null)
            {
                SPHNotificator.m_sphNotificator.NotifyImageUpdated();
            }
        }

        /// <summary>
        /// Imas the image status changed.
        /// </summary>
        private void imageStatusChanged()
        {
            // Attached as the preview's status callback in _LaunchScanStatic.
            if (SPHNotificator.m_sphNotificator != null)
            {
                SPHNotificator.m_sphNotificator.NotifyImageStatus();
            }
        }
        
        /// <summary>
        /// Launches a static SPH Scan
        /// </summary>
        private void _LaunchScanStatic(object ob)
        {
            NewScan();
            m_inter = false;
            m_Cancel = false;
            var args = ob as object[];
            // A wrong argument shape is only written to the error log; no phase event or
            // notification is sent, and m_ss is left untouched.
            if (args == null)
            {
                melvania.lib.HWEnv.HWEnv.ErrorLog.WriteLine("No Spherical Scan data in _LaunchScan");
                return;
            }
            var spd = args[0] as norlania.lib.math.scan.SphericalScanData;
            if (spd == null)
            {
                var err = string.Format("Invalid argument in _LaunchScan {0}", args[0].GetType());
                m_tw.WriteLine(err);
                // The synthetic interruption sets m_inter, although this return happens before the
                // try, so its finally does not run.
                ss_ScanSectionCompleted(new melvania.sc.SurphBridge.ScanPhaseEventArgs(melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted, err, "unknown"));
                return;
            }
            try
            {
                SoundOn();
                // Azimuth initialisation runs before the scan file is opened, so a cancelled or
                // failed initialisation leaves no new file.
                if (InitAzimuthPosition())
                {
                    ss_ScanSectionCompleted(new melvania.sc.SurphBridge.ScanPhaseEventArgs(melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted, "Scan Stopped", spd.ScanFileName));
                    return;
                }

                var cf = ScanWriterN.OpenDiskC3DFile(spd.ScanFileName);
                m_ss = melvania.sc.ScanDeflection.ScanSphericalStarter.GetScanStarter(spd, cf, LogObject);
                m_ss.SavePrecomputedStream = false;
                m_ss.UseFastScan = true;
                m_ss.TiltData = m_TiltData;

                // processing
                m_ppf = new ProcessOnTheFly(spd, null, 0, 100, 45); // no logfile for the moment
                melvania.sc.ScanDeflection.ScanSphericalStarter ssp = m_ss as melvania.sc.ScanDeflection.ScanSphericalStarter;
                m_ss.ProcBuf = m_ppf.GetProc();
                // Tests whether either the Back bit or the opticalSet bit is set. With offset
                // alone, the AND gives none and no preview is attached.
                if ((spd.m_ScanOptions & (norlania.lib.math.scan.ScanCalibrationOptions.Back | norlania.lib.math.scan.ScanCalibrationOptions.opticalSet)) != norlania.lib.math.scan.ScanCalibrationOptions.none)
                {
                    m_ScanImage = m_ppf.GetPreview();
                    ImageHandler = m_ScanImage;
                    m_ScanImage.SetRefreshPictureNotifier = imageUpdated;
                    m_ScanImage.SetImageStatusNotifier = imageStatusChanged;
                }
                ssp.LogFileName = LogFileName;
                // Passes false, so the found zero index itself is written rather than "0.000".
                SetAnglesInfo(ssp, false);
                ssp.ScanSectionCompleted += new melvania.sc.SurphBridge.ScanListener(ss_ScanSectionCompleted);
                ssp.ScanProgress = ss_ScanProgress;
                ssp.StopMirrorAfterScan = true;
                // Run blocks this thread until the scan ends; the finally block below then reports
                // the result.
                m_ss.Run(spd);
            }
            catch (Exception e)
            {
                melvania.lib.Gen.LogWin.TraceError(e);
                m_tw.WriteLine(e.Message);
                // Reports the failure as an interruption, which sets m_inter, so the finally block
                // sends NotifyScanInterrupted.
                ss_ScanSectionCompleted(new melvania.sc.SurphBridge.ScanPhaseEventArgs(melvania.sc.SurphBridge.ScanPhaseEvent.ScanInterrupted, e.Message, spd.ScanFileName));
                if (m_ss != null)
                {
                    var sw = m_ss.ScanWriter;
                    if (sw != null)
                    {
                        try
                        {
                            sw.Close();
                        }
                        catch (Exception e1)
                        {
                            m_tw.WriteLine("Failed to close scan file: {0}", e1.Message);
                        }
                    }
                    // Nulling the writer stops the finally block from closing it a second time.
                    m_ss.ScanWriter = null;
                }
            }
            finally
            {
                m_tw.Flush();
                
                // Any of the three conditions counts as an interruption. The JPEG preview is saved
                // only for scans that completed.
                if (m_inter || m_ss == null || m_ss.Aborted)
                {
                    if (SPHNotificator.m_sphNotificator != null)
                    {
                        SPHNotificator.m_sphNotificator.NotifyScanInterrupted();
                        m_inter = false;
                    }
                }
                else if (m_ScanImage != null)
                {
                    // Saves the preview next to the scan file with the extension changed, so for
                    // example s1.xyz gets s1.jpg.
                    var img = m_ScanImage.GetBMP();
                    if (img != null)
                        img.Save(Path.ChangeExtension(spd.ScanFileName, "jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                // Closes a writer still open after a normal run; on the failure path it was
                // already closed and set to null.
                if (m_ss != null)
                {
                    var sw = m_ss.ScanWriter;
                    if (sw != null)
                        sw.Close();
                    m_ss.ScanWriter = null;
                }

                Console.WriteLine("Scan finished");
            }
        }

        /// <summary>
        /// Initializes the azimuth position.
        /// last position found
        /// </summary>
        private bool InitAzimuthPosition()
        {
            // Returning false means success, so once the static flag is set every scan continues
            // without moving the pan axis.
            if (AzimuthPositionInitialized)
                return false;
            try
            {
                var pan = GetPanAxis();
                pan.ResetCancel();
                // The index search is skipped when a zero mark has already been found.
                if (!ZeroMarkFound)
                    pan.FindAxisIndex(true);
                // A stop during the index search returns true before the axis is parked, so the
                // caller reports the scan as interrupted.
                if (m_Cancel)
                    return true;

                // Parks the axis, zeroes the second encoder counter, turns one full relative 360
                // and refreshes the deflection's zero index, in that order.
                pan.ParkScanner();
                pan.AzimuthOutputEncoder.ZeroCounter2();
                pan.MoveRelative(360, pan.GetTargetingSpeed(), pan.AccelerationRps);
                GetDeflection().UpdatePanZeroIndex();
                // Set only after every step above succeeds, so an exception leaves it false and
                // the next scan runs the whole sequence again.
                AzimuthPositionInitialized = true;
                return false;
            }
            catch (Exception e)
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("Exception in InitializeAzimuthPosition {0}", e.Message);
            }
            // Reached only after an exception, which the caller treats like a cancel and reports
            // as an interrupted scan.
            return true;
        }
    }
}
