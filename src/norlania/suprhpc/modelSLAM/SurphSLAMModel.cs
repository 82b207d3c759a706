/*
 * Hosts the SLAM scanner model and drives the scanner through the bit flags in SLAMState.
 * InitLibrary creates the scanner and starts a watch loop. That loop retries the connection until
 * MANAGER_OPENED is set, then calls InitHardware while none of the calibration flags RPR_RECEIVED,
 * NO_VALID_RPR or RPR_VALID is present. InitHardware loads the rpr blob from m_bxml, the registry
 * or the rpr path, sets RPR_RECEIVED and starts the hardware init. The init-done event clears
 * RPR_RECEIVED and sets or clears RPR_VALID. SetRpr and RegisterRprFile bring in new calibration
 * by clearing flags. Static and mobile scans start only when scannerReady sees RPR_VALID and no
 * busy flag; the finish event, or an exception during launch, clears the running flag.
 */
using System;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using System.Net;
using BsScanApi;
using BsEvScanApi;
using IBsScanApi;
using norlania.surphpc.ispc;
using norlania.surphpc.registry;
using ParamsHelper = norlania.surphpc.registry.ParamsHelper;
using norlania.surphpc.model;
using System.IO;
using norlania.lib.math;
using norlania.lib.math.scan;
using norlania.lib.system;
using melvania.lib.HWEnv;
using melvania.sc.HWCore;
using melvania.sc.SurphBridge;
using SurphSLAMService;

namespace norlania.suprhpc.modelSLAM
{
    /// <summary>
    /// Single instance mode means one model object serves every call, so its flags and fields are
    /// shared between service callers, the watch loop and scanner event threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SurphSLAMModel : SPCModelHost, ISurphSLAMModel
    {
#pragma warning disable 0414

        /// <summary>
        /// Holds a combination of SurphSLAMState flags that is changed with |= and &amp;= ~
        /// throughout, so each flag is tested by masking rather than by comparing the whole value.
        /// </summary>
        public SurphSLAMState mSLAMState = SurphSLAMState.SLAM_SERVER_NOT_CONNECTED;

        /// <summary>
        /// Guards flag changes between the watch loop, InitHardware, the scan commands and the
        /// scanner events; it is separate from the lock on this that connection and scanner
        /// creation use.
        /// </summary>
        public object StateLock = new object();

        /// <summary>
        /// The command port reads the "TCPServer.Port" key and the data port the "TCPServer.DataPort"
        /// key; 4321 and 4322 apply when they are absent.
        /// </summary>
        public static int TCPServerCmdPort = AppConfig.GetInt("TCPServer.Port", 4321);
        public static int TCPServerDataPort = AppConfig.GetInt("TCPServer.DataPort", 4322);
        public static IPAddress TCPServerIP = AppConfig.GetIP("TCPServer.IP", new IPAddress(new byte[] { 127, 0, 0, 1 }));
        /// <summary>
        /// Default mobile speeds, applied by CreateScanner after taking their absolute value, so a
        /// configured -0.5 or -50 becomes 0.5 or 50.
        /// </summary>
        public static double DefaultAzSpeed = AppConfig.GetDouble("SLAMServer.AzimuthSpeed", 0.5);
        public static int DefaultMirrorSpeed = AppConfig.GetInt("SLAMServer.MirrorSpeed", 50);

        /// <summary>
        /// Holds the densities and speeds that the density and speed properties edit; it only
        /// exists once CreateScanner has run, so those properties need it first.
        /// </summary>
        private SphericalScanData m_ssd;

        protected string m_workFolder;

        /// <summary>
        /// SLAM Slam ScanManager 
        /// </summary>
        public SLAMScanner Scanner { get { return (SLAMScanner)this.scanner; } set { this.scanner = value; } }
        /// <summary>
        /// The watch loop thread; it is marked as a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        private Thread updateThread;

        /// <summary>
        /// SLAM Channel SLAM State. <see cref="SurphSLAMState"/>
        /// 
        /// </summary>
        public SurphSLAMState SLAMState
        {
            get { return mSLAMState; }
            set
            {
                if (value == SurphSLAMState.SLAM_SERVER_NONE)
                {
                    mSLAMState = SurphSLAMState.SLAM_SERVER_NONE;
                }
                mSLAMState = value;
            }
        }

        #region Scanner creation

        /// <summary>
        /// Create Scanner
        /// </summary>
        public void CreateScanner(TextWriter sw, TextWriter swex)
        {
            // Locking on the instance makes creation happen once even under concurrent calls; a
            // second call returns at once and keeps the existing scanner and its logs.
            lock (this)
            {
                if (Scanner != null)
                    return;
                Scanner = new SLAMScanner();
                if (sw != null)
                {
                    // The library log is redirected only when a main writer is given, but the
                    // model's own writers are replaced in every case, even with null.
                    ScannerBase.SetLog(sw, swex);
                }
                logInf = swex;
                logX = sw;

                ScannerEnv.Log = swex;
                Scanner.LogObject = logXWrapper;
                SLAMScanner.InitializeNotifiers();
                this.InitializeNotificators();
                Scanner.DetailedLog = false;

                // Id 0 takes the first scanner found, and the hardware is initialised at once on
                // success; otherwise the watch loop keeps retrying later.
                if (TryToConnectScanner(0))
                {
                    this.InitHardware();
                }

                // m_ssd is created only after the connect and init attempt, and the two speed
                // setters below write into it, so it must exist before them.
                m_ssd = new SphericalScanData();

                MobileAzimuthSpeed = Math.Abs(DefaultAzSpeed);
                MobileMirrorSpeed = (uint)Math.Abs(DefaultMirrorSpeed);

                // Both densities start at 30 until a client sets VDens or HDens.
                m_ssd.VDens = 30;
                m_ssd.HDens = 30;
            }
        }

        /// <summary>
        /// Registers a calibration file with the rpr provider under the connected scanner's id.
        /// When the manager is open it reloads the file from the registry and may start a hardware
        /// init. It returns false when the registry is off, the file is missing or loading fails.
        /// </summary>
        public override bool RegisterRprFile(string path)
        {
            if (!SurphSLAMService.SurphSLAMServerHelper.UseRegistry)
                return false;

            logInf.WriteLine("Registering rpr file " + path);
            if (!File.Exists(path))
            {
                logInf.WriteLine("File " + path + " does not exist");
                return false;
            }

            bool bRet = false;

            string scId = null;
            int id = -1;

            // When the manager is closed, scId stays null and id stays -1, so the file is
            // registered without a scanner id and no reload follows.
            if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) == SurphSLAMState.SLAM_SERVER_MANAGER_OPENED && scanner != null)
            {
                id = scanner.ScannerID();
                scId = id.ToString();
            }

            logInf.WriteLine("scId = " + (scId == null ? "null" : scId));

            if (this.rprProvider.SetRPR(scId, path))
            {
                logInf.WriteLine("Rpr registered");
                // Dropping RPR_VALID makes scannerReady refuse scans until the new calibration has
                // initialised the hardware.
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_VALID;

                if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) == SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                {
                    // StateLock, as the watch loop takes it before this in InitHardware.
                    lock (StateLock)
                    {
                        // The registry blob replaces m_bxml, so this and every later InitHardware
                        // call use this calibration.
                        if (GetRprFromRegistry(id, out m_bxml))
                        {
                            if (BsScanApi.ScannerBase.LoadRprFromByteArray(m_bxml, BsScanApi.ScannerBase.LogWriter, this.m_strRpr))
                            {
                                // When RPR_RECEIVED is set a hardware init is already in flight
                                // and goes on with this calibration, so no second init is started.
                                if ((SLAMState & SurphSLAMState.SLAM_SERVER_RPR_RECEIVED) != SurphSLAMState.SLAM_SERVER_RPR_RECEIVED)
                                {
                                    // Clearing NO_VALID_RPR lets InitHardware pass its guard,
                                    // since RPR_VALID is already cleared above and RPR_RECEIVED
                                    // was just found unset; InitHardware can take StateLock again
                                    // because Monitor locks are reentrant on the same thread.
                                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;

                                    if (this.InitHardware())
                                    {
                                        bRet = true;
                                    }
                                    else
                                    {
                                        // Clearing RPR_RECEIVED after a failed start keeps it from
                                        // blocking scannerReady and later InitHardware calls.
                                        SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;
                                        bRet = false;
                                    }
                                }
                                else
                                    bRet = true;
                            }
                            else
                            {
                                // NO_VALID_RPR stops the watch loop from retrying until SetRpr
                                // clears it; this early return also skips the embedded file
                                // deletion below.
                                SLAMState |= SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;
                                return false;
                            }
                        }
                        else
                        {
                            // Same outcome when the registry holds no blob for this id:
                            // NO_VALID_RPR is set and the file is kept.
                            SLAMState |= SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;
                            return false;
                        }
                    }
                }
            }
            else
            {
                logInf.WriteLine("Registeration failed");
            }

            // On embedded devices the file is removed after every attempt that reaches this point,
            // whether registration succeeded or not.
            if (IsEmbedded())
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            return bRet;
        }

        #endregion

        public override void NewScan()
        {
            scanNewFileName(true);
            ScannerSpherical.NewScan();
        }

        /// <summary>
        /// Main Scanner watch Loop
        /// 
        /// </summary>
        protected override void backgroundCommandLoop()
        {
            // Runs once per second until ShutDownRequested. While the manager is closed it tries
            // to connect; once it is open it calls InitHardware whenever no calibration flag is
            // set.
            while (true)
            {
                if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) != SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                {
                    bool connected = false;

                    // AutoConnect accepts any scanner through id 0; otherwise only a non-zero
                    // AutoConnectID is tried, and with neither the loop just waits.
                    if (this.AutoConnect)
                    {
                        connected = TryToConnectScanner(0);
                    }
                    else
                    {
                        if (this.AutoConnectID != 0)
                            connected = TryToConnectScanner(this.AutoConnectID);
                    }
                    if (connected == true)
                    {
                        lock (StateLock)
                        {
                            SLAMState |= SurphSLAMState.SLAM_SERVER_MANAGER_OPENED;
                            SLAMState &= ~SurphSLAMState.SLAM_SERVER_NOT_CONNECTED;
                            // continue skips the one-second sleep and the shutdown check, so the
                            // next pass goes straight to the hardware init branch.
                            continue;
                        }
                    }
                }
                else
                {
                    // All three flags absent means no init is running, none has failed and none
                    // has succeeded; InitHardware repeats this test under StateLock.
                    if ((SLAMState & SurphSLAMState.SLAM_SERVER_RPR_RECEIVED) != SurphSLAMState.SLAM_SERVER_RPR_RECEIVED &&
                        (SLAMState & SurphSLAMState.SLAM_SERVER_NO_VALID_RPR) != SurphSLAMState.SLAM_SERVER_NO_VALID_RPR &&
                        (SLAMState & SurphSLAMState.SLAM_SERVER_RPR_VALID) != SurphSLAMState.SLAM_SERVER_RPR_VALID)
                    {
                        InitHardware();
                    }
                }
                Thread.Sleep(1000);
                if (SPCModelHost.ShutDownRequested)
                    break;
            }
        }

        /// <summary>
        /// Start updating loop for Hardware
        /// </summary>
        protected override void StartBackgroundWatchLoop()
        {
            updateThread = new Thread(new ThreadStart(this.backgroundCommandLoop));
            updateThread.Name = "SLAMModelWatchLoop";
            updateThread.IsBackground = true;

            // In emulation with an auto-connect id, the manager is marked open before the loop
            // starts, so the first pass goes to hardware init instead of connecting.
            if (EmulationMode && this.AutoConnect && this.AutoConnectID > 0)
            {
                lock (StateLock)
                {
                    SLAMState |= SurphSLAMState.SLAM_SERVER_MANAGER_OPENED;
                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_NOT_CONNECTED;
                }
            }
            updateThread.Start();
        }

        /// <summary>
        /// Normal Connect
        /// </summary>
        /// <param name="_selectId"> Scanner ID when 0 the first encountered is taken</param>
        public override bool TryToConnectScanner(int _selectId)
        {
            // Emulation replaces the argument with HWDebugging's emulated id, passes the same id
            // to the SDK emulation and reports success without opening USB or taking the lock.
            if (HWDebugging.EmulationMode)
            {
                _selectId = BsStructScanApi.SDKEmulation.EmulationScannerID = HWDebugging.EmulationScannerID;
                this.sessionID = DateTime.Now.ToString();
                this.LogInfo(string.Format("Emulated Connected to Scanner ID: {0}", _selectId));
                SLAMState |= (SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED);

                return true;
            }

            lock (this)
            {
                // An already open manager counts as connected, so repeated calls return true
                // without reopening the device.
                if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) == SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                    return true;

                try
                {
                    // The id is stored before the attempt, so with AutoConnect off the watch loop
                    // retries this same id; storing 0 leaves the loop nothing to retry.
                    this.AutoConnectID = _selectId;
                    if (_TryToConnectScannerID(_selectId))
                    {
                        this.sessionID = DateTime.Now.ToString();
                        SLAMState |= (SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED);
                        return true;
                    }
                    return false;
                }
                catch (Exception _ex)
                {
                    this.LogError(string.Format("Error in TryToConnectScanner {0}", _ex));
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens the USB device and reads its id. A requested id of 0 accepts any scanner; any
        /// other id must match the id read, or the manager stays closed.
        /// </summary>
        protected override bool _TryToConnectScannerID(int _SelectID)
        {
            lock (this)
            {
                if (HWDebugging.EmulationMode)
                {
                    this.LogInfo(string.Format("Connected to Scanner ID: {0}", _SelectID));
                    SLAMState |= SurphSLAMState.SLAM_SERVER_MANAGER_OPENED;
                    return true;
                }

                if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) == SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                    return true;

                bool result = USBDevice.OpenScanner(_SelectID);
                if (result == false)
                    return false;

                int scId = base.GetScannerID();
                if (scId == -1)
                    return false;

                // For example, asking for 1234 while scanner 5678 is attached logs both ids and
                // returns false, so the caller keeps waiting.
                if (_SelectID != 0 && scId != _SelectID)
                {
                    this.LogInfo(string.Format("Observing Scanner ID: {0}, waiting for {1} before connecting", scId, _SelectID));
                    return false;
                }
                this.LogInfo(string.Format("Connected to Scanner ID: {0}", scId));
                SLAMState |= SurphSLAMState.SLAM_SERVER_MANAGER_OPENED;
                return true;
            }
        }

        /// <summary>
        /// Override for specific initialization for SLAM Server
        /// </summary>
        protected override void InitLibrary(TextWriter sw, TextWriter swex)
        {
            // The order matters: logs first, then notifiers, then scanner creation (which may
            // already connect and init), then the watch loop, then a new scan and a parameter
            // refresh.
            if (sw != null)
            {
                ScannerBase.SetLog(sw, swex);
            }
            logInf = swex;
            logX = sw;
            SPHScanner.InitializeNotifiers(false);
            this.InitializeNotificators();
            CreateScanner(logX, logInf);
            // Replaces the false that CreateScanner sets with the configured detailed-log option.
            Scanner.DetailedLog = MSurphaserParams.SecondaryOptions.DetailedLog;
            this.StartBackgroundWatchLoop();
            NewScan();
            updateParamsTick();
        }

        #region Hardware and Scanner STATE
        /// <summary>
        /// Init Hardware Optics
        /// ReinitHardware during operation when errors occured
        /// </summary>
        public override bool InitHardware()
        {
            // Returns false while any calibration flag is set: an init has succeeded, is in flight
            // or failed last time. Only the SetRpr and RegisterRprFile paths and the init-done
            // event clear these flags.
            lock (StateLock)
            {
                if ((SLAMState & SurphSLAMState.SLAM_SERVER_RPR_VALID) == SurphSLAMState.SLAM_SERVER_RPR_VALID ||
                    (SLAMState & SurphSLAMState.SLAM_SERVER_RPR_RECEIVED) == SurphSLAMState.SLAM_SERVER_RPR_RECEIVED ||
                    (SLAMState & SurphSLAMState.SLAM_SERVER_NO_VALID_RPR) == SurphSLAMState.SLAM_SERVER_NO_VALID_RPR)
                    return false;

                // VerifyConnection gives -1 when the manager is closed or the id cannot be read;
                // InitHardware sets no flag then, so the watch loop simply tries again.
                int id = VerifyConnection();
                if (id == -1)
                {
                    LogInfo("No scanner connected to initialize");
                    return false;
                }

                // A readable id proves the connection, so the connection flags are brought in line
                // with it.
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_NOT_CONNECTED;
                SLAMState |= SurphSLAMState.SLAM_SERVER_MANAGER_OPENED;

                // Raised before loading, so scan commands are refused during the load. The SetRpr
                // call made inside the load sees this flag and leaves the calibration flags alone.
                SLAMState |= SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;
                bool loaded = false;
                try
                {
                    // A blob already held in m_bxml is used first; otherwise the registry or the
                    // rpr path is tried. Every path passes through SetRpr, which replaces m_bxml.
                    loaded = m_bxml != null ? TryToLoadRprX(id, m_bxml) : TryToLoadRpr(id);
                }
                catch (Exception _ex)
                {
                    // An exception is logged and counts as a failed load, so NO_VALID_RPR is set
                    // below.
                    HWEnv.WriteLine("Exception during load rpr {0}", _ex.Message);
                }
                if (!loaded)
                {
                    // When config xml could not be loaded, a new one from SetRpr lets the watch loop initialize Hardware
                    SLAMState |= SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;
                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;
                    return false;
                }
            }
            // Set before loading already; the flag marks the hardware init started below as in flight
            // until m_scan_OnHWInited clears it.
            SLAMState |= SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;
            // The done flag is reset before InitHardwareX; StateLock was released above, so
            // m_scan_OnHWInited can take it when the init reports back.
            Scanner.m_HardwareInitDone = false;
            Scanner.InitHardwareX();

            return true;
        }

        /// <summary>
        /// Stores the calibration blob and, when no init is in flight, clears the calibration flags
        /// so that the watch loop initialises the hardware with it; returns false when the manager
        /// is not open.
        /// </summary>
        public override bool SetRpr(byte[] _bxml)
        {
            try
            {
                m_bxml = _bxml;
                // While the manager is closed the blob is still stored for the first InitHardware
                // after connecting, but false is returned.
                if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) == SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                {
                    lock (this)
                    {
                        // With an init in flight the flags stay as they are, so the running init
                        // finishes and only a later InitHardware uses the new blob.
                        if ((SLAMState & SurphSLAMState.SLAM_SERVER_RPR_RECEIVED) != SurphSLAMState.SLAM_SERVER_RPR_RECEIVED)
                        {
                            SLAMState &= ~SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;
                            SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_VALID;
                        }
                    }
                    return true;
                }
                else
                    return false;
            }
            catch (Exception _ex)
            {
                // A failure leaves NO_VALID_RPR set and the other calibration flags cleared, so
                // the watch loop stops retrying until a new blob arrives.
                SLAMState |= SurphSLAMState.SLAM_SERVER_NO_VALID_RPR;
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_VALID;
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;
                HWEnv.WriteLine("Error to load SetRPR {0}", _ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Wird aufgerufen wenn z.B über den Modus Wechsel die Zahl der Punkten geändert wird
        /// </summary>
        public bool TryToLoadRpr(int id)
        {
            // With the registry enabled, the blob for this id is tried first, and the file at
            // RPRPath only when none is stored. A registry blob that fails to load returns false
            // without trying the file.
            try
            {
                if (SurphSLAMServerHelper.UseRegistry)
                {
                    byte[] bxml = null;
                    if (!GetRprFromRegistry(id, out bxml))
                    {
                        this.LogInfo(string.Format("No rpr information available in registry for Scanner {0}", id));
                    }
                    else
                    {
                        return TryToLoadRprX(id, bxml);
                    }
                }
                this.LogInfo(string.Format("Loading rpr for Scanner {0} from {1}", id, SurphSLAMServerHelper.RPRPath));
                return TryToLoadRprX(SurphSLAMServerHelper.RPRPath);
            }
            catch (Exception _ex)
            {
                HWEnv.WriteLine("Error to load / register rpr in TryToLoadRpr {0}", _ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Wird aufgerufen wenn z.B über den Modus Wechsel die Zahl der Punkten geändert wird
        /// </summary>
        public bool TryToLoadRprX(int id, byte[] _bxml)
        {
            // SetRpr stores the argument in m_bxml, and the checks below read m_bxml, so a null
            // argument ends in the no-information branch.
            SetRpr(_bxml);

            if (m_bxml != null)
            {
                // Get RPR from BLOB arg _bxml
                bool rprresult = BsScanApi.ScannerBase.LoadRprFromByteArray(m_bxml, BsScanApi.ScannerBase.LogWriter, null);

                if (!rprresult)
                {
                    this.LogInfo("Failed loading rpr - can  not initialize");
                    return false;
                }
            }
            else
            {
                // Rpr Bxml is NULL, a new one should be retransfered
                this.LogInfo("No rpr information available - can  not initialize");
                return false;
            }

            // Check if the rpr file has a valid scanner ID
            int scannerId = ScannerEnv.PrvContent.ScannerID();
            if (scannerId == -1)
            {
                this.LogInfo("No ScannerID in rpr - can not initialize");
                return false;
            }

            // If this initialization was opened by Scanner Manager, its id is set to zero, so
            // we will go for the ID in rpr, but still check that Scanner Manager left
            // another ID as +1
            if (scannerId != id && id > 0)
            {
                this.LogInfo("ScannerID in rpr does not match with connected Scanner ID - can not initialize");
                return false;
            }

            // RPR file has a valid id and it corresponds to the connected scanner, 
            // so check the values in rpr
            return ScannerBase.CheckRpr();
        }

        /// <summary>
        /// Returns the connected scanner id or -1. In emulation the auto-connect id wins over the
        /// emulated id, so AutoConnectID 7 with EmulationScannerID 3 gives 7, and no flags are
        /// read.
        /// </summary>
        protected override int VerifyConnection()
        {
            if (HWDebugging.EmulationMode)
            {
                if (AutoConnectID > 0)
                    return AutoConnectID;
                if (HWDebugging.EmulationScannerID > 0)
                    return HWDebugging.EmulationScannerID;
                return -1;
            }

            if ((SLAMState & SurphSLAMState.SLAM_SERVER_MANAGER_OPENED) != SurphSLAMState.SLAM_SERVER_MANAGER_OPENED)
                return -1;

            int id = base.GetScannerID();
            if (id == -1)
            {
                this.LogInfo("Cannot read Scanner ID");
                // An unreadable id is also recorded as SCANNERINFO_FAILED in the state flags.
                SLAMState |= SurphSLAMState.SLAM_SERVER_SCANNERINFO_FAILED;
                return -1;
            }

            return id;
        }

        /// <summary>
        /// Wird aufgerufen wenn eine neue RPR die Hardware neu initialisiert - von Aussen
        /// </summary>
        public bool TryToLoadRprX(string fn)
        {
            // Reads the whole file into memory. A missing file throws here, and TryToLoadRpr
            // catches that and returns false.
            FileStream fs = File.OpenRead(fn);
            byte[] bxml = new byte[fs.Length];
            fs.Read(bxml, 0, (int)fs.Length);
            fs.Close();

            SetRpr(bxml);

            if (m_bxml != null)
            {
                // Get RPR from BLOB arg _bxml
                bool rprresult = BsScanApi.ScannerBase.LoadRprFromByteArray(m_bxml, BsScanApi.ScannerBase.LogWriter, null);

                if (!rprresult)
                {
                    this.LogInfo("Failed loading rpr - can  not initialize");
                    return false;
                }
            }
            else
            {
                // Rpr Bxml is NULL, a new one should be retransfered
                this.LogInfo("No rpr information available - can  not initialize");
                return false;
            }

            // Check if the rpr file has a valid scanner ID
            int id = VerifyConnection();
            int scannerId = ScannerEnv.PrvContent.ScannerID();
            if (scannerId == -1)
            {
                this.LogInfo("No ScannerID in rpr - can not initialize");
                return false;
            }

            // If this initialization was opened by Scanner Manager, its id is set to zero, so
            // we will go for the ID in rpr, but still check that Scanner Manager left
            // another ID as +1
            if (scannerId != id && id > 0)
            {
                this.LogInfo("ScannerID in rpr does not match with connected Scanner ID - can not initialize");
                return false;
            }

            // RPR file has a valid id and it corresponds to the connected scanner, 
            // so check the values in rpr
            bool result = ScannerBase.CheckRpr();
            // With the registry enabled, a file that passes CheckRpr is also registered, and the
            // result becomes RegisterRprFile's. When InitHardware led here, RPR_RECEIVED is set,
            // so no second init starts; on embedded devices the file at fn is deleted.
            if (SurphSLAMServerHelper.UseRegistry)
            {
                if (result == true)
                {
                    result = RegisterRprFile(fn);
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Derived Surphaser Models have to implement workfolder, this is the workfolder for ScanManager
        /// </summary>
        public override string GetWorkFolder()
        {
            return base.GetWorkFolder();
        }

        #region SurphPLS model overwritten methods

        /// <summary>
        /// Start Mobile Acqusition
        /// </summary>
        public bool StartMobileScan()
        {
            // Refused unless the hardware init succeeded and no scan, stop, motor calibration,
            // init or emergency stop is flagged.
            if (!scannerReady())
            {
                this.LogInfo("Scanner busy");
                return false;
            }
            this.LogInfo("MobileScan");
            lock (StateLock)
            {
                // Setting the running flag before the launch makes a second start get refused;
                // m_scan_OnScanFinished clears the flag again.
                SLAMState |= SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING;
            }

            try
            {
                this.LogInfo("Mobile Scan Started");
                this.LogInfo(string.Format("Configuration {0:F0} [{1}] ", Scanner.MirrorSpeed, ScannerEnv.Config));

                // A false result is turned into an exception, so both kinds of failure share the
                // flag reset below.
                if (!Scanner.LaunchMobileScan()) throw new InvalidOperationException("Launch Mobile Scan failed");
            }
            catch (Exception _ex)
            {
                lock (StateLock)
                {
                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING;
                }
                this.LogInfo("Failed starting mobile scan");
                HWEnv.WriteErrorLine("Exception during start Mobile Scan {0}", _ex);
                return false;
            }
            return true;
        }

        public bool StartStaticScan()
        {
            if (!scannerReady())
            {
                this.LogInfo("Scanner busy");
                return false;
            }

            lock (StateLock)
            {
                SLAMState |= SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING;
            }

            try
            {
                // Use current model params to be consistent over all server operations
                SurphaserParams mParams = SurphaserParams.CreateDefaultParams();
                // get params from Surphaser
                string conf = m_ssd.Configuration;
                if (conf == null)
                    conf = mParams.ScanParams.ConfigurationName;
                ScanModeParams mode = mParams.ScanParams;
                // Get scandata and set hah and vah
                mode.HDens = m_ssd.HDens;
                mode.VDens = m_ssd.VDens;
                // Gewählt werden kann nur über die Config
                IScannerCalculator calculator = Scanner.GetCalculator(null);
                // The calculator receives mode by reference, so the densities it corrects, not
                // m_ssd's, go into the scan data.
                calculator.SetConfiguration(mode, conf);
                calculator.CorrectAndSetDensity(ref mode);

                // Only SCAN_FILE_SAVE is requested, so the scan is saved under the file name built
                // below.
                ScanCalibrationOptions options = 0;

                options |= ScanCalibrationOptions.SCAN_FILE_SAVE;

                string fileName = GetScanFileName(); // Name according to scan naming convention

                fileName = Path.Combine(GetScanDirectory(), fileName);
                SphericalScanData sd = new SphericalScanData { HDens = mode.HDens, Configuration = conf, VDens = mode.VDens, StopMirrorAfterScan = true, ScanFileName = fileName, m_ScanOptions = options };

                ZPolygon zpoly = ZPolygon.FromFullVolume();
                double[][] areas = zpoly.ToDoubleArray();
                sd.Areas.Init(areas);

                this.LogInfo("Scan Started");
                this.LogInfo(String.Format("Configuration {0:F0} ", sd.Configuration));

                // STATIC_SCAN_RUNNING stays set after the launch until m_scan_OnScanFinished
                // clears it; only an exception clears it here.
                Scanner.LaunchStaticScan(sd);
            }
            catch (Exception _ex)
            {
                lock (StateLock)
                {
                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING;
                }
                this.LogInfo("Scan Failed");
                HWEnv.WriteErrorLine("Exception during Scan {0}", _ex);
                return false;
            }
            return true;
        }
        #endregion

        #region Properties for Direct not State Changing Access to Scanner Object

        public uint MobileMirrorSpeed
        {
            get { return Scanner.MobileMirrorSpeed; }
            set // steps/Sec
            {
                // Convert to / In RPM
                m_ssd.VSpeed = value; // steps
                Scanner.MobileMirrorSpeed = (uint)m_ssd.VSpeed; // RPMs

            }
        }

        public double MobileAzimuthSpeed
        {
            get { return Scanner.MobileAzimuthSpeed; }
            set
            {
                Scanner.MobileAzimuthSpeed = value; // deg/Sec
            }
        }

        /// <summary>
        /// Density for Scan, only VDens since HDens follows it
        /// </summary>
        public double VDens
        {
            get
            {
                return m_ssd.VDens;
            }
            // Each density change sends both m_ssd speeds to the scanner's mirror and azimuth
            // speed, so the VDens and HDens setters touch the same two scanner values.
            set
            {
                m_ssd.VDens = value;
                Scanner.MirrorSpeed = (uint)m_ssd.VSpeed; //rpm to Low !! SurphLib only as!!

                Scanner.AzimuthSpeed = m_ssd.HSpeed; //rpm to Low !! SurphLib only as!!

            }
        }

        public double HDens
        {
            get
            {
                return m_ssd.HDens;
            }
            set
            {
                m_ssd.HDens = value;
                Scanner.MirrorSpeed = (uint)m_ssd.VSpeed; //rpm to Low !! SurphLib only as!!

                Scanner.AzimuthSpeed = m_ssd.HSpeed; //rpm to Low !! SurphLib only as!!
            }
        }

        public double MinIntensity // For synch
        {
            get
            {
                return Scanner.MinIntensity;
            }
            set
            {
                Scanner.MinIntensity = value;
            }
        }


        /// <summary>
        /// Scanner.SetConfiguration
        /// </summary>
        public void SetConfiguration(string conf)
        {
            // OpModes is null until the scanner environment is initialised; the call then only
            // prints a message and changes nothing.
            if (ScannerEnv.OpModes == null)
            {
                Console.WriteLine("Cannot change configuration before scanner is initialized");
                return;
            }

            // Every configuration name is printed before the change; the result is only printed
            // and not returned to the caller.
            string[] confs = ScannerEnv.OpModes.GetAllConfigurationNames();
            foreach (string c in confs)
            {
                Console.WriteLine("Configurations: {0}", c);
            }

            bool changed = ScannerEnv.OpModes.SetConfigurationX(conf);
            if (changed)
                Console.WriteLine("Configuration Changed to {0}", conf);
            else
                Console.WriteLine("Failed Configuration Change to {0}", conf);
        }

        /// <summary>
        /// Scanner.GetConfiguration
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                // Falls back to the scanner default when the current name is null or empty, and
                // returns an empty string instead of null; any exception, such as OpModes still
                // being null, also gives an empty string.
                string cfg = ScannerEnv.OpModes.GetCurrentCfgName();
                if (string.IsNullOrEmpty(cfg))
                {
                    cfg = this.GetScannerDefaultConfig();
                }
                return cfg == null ? "" : cfg;
            }
            catch
            {
                return "";
            }
        }

        public uint DecimationFactor
        {
            get
            {
                return Scanner.DecimationFactor;
            }
            set
            {
                Scanner.DecimationFactor = value;
            }
        }

        double PanPos { get; set; }

        #endregion

        bool scannerReady()
        {
            // Ready means RPR_VALID is set and no busy or blocking flag is set; for example,
            // RPR_VALID alone gives true, while RPR_VALID with MOBILE_SCAN_RUNNING gives false.
            if ((SLAMState & SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING) == SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_CALIBRATE_MOTORS) == SurphSLAMState.SLAM_SERVER_CALIBRATE_MOTORS ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING) == SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_RPR_RECEIVED) == SurphSLAMState.SLAM_SERVER_RPR_RECEIVED ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_STOP_SCAN_RUNNING) == SurphSLAMState.SLAM_SERVER_STOP_SCAN_RUNNING ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_EMERGENCYSTOP_PUSHED) == SurphSLAMState.SLAM_SERVER_EMERGENCYSTOP_PUSHED ||
                (SLAMState & SurphSLAMState.SLAM_SERVER_RPR_VALID) != SurphSLAMState.SLAM_SERVER_RPR_VALID)
            {
                return false;
            }
            return true;
        }

        #region /Receiver OnHWInited OnScanInterrupted OnScanFinished

        protected override void m_scan_OnHWInited(object ob, EventArgs _args)
        {
            // Ends the init started by InitHardwareX. RPR_RECEIVED is cleared in every case, and
            // the result sets or clears RPR_VALID. After a failure no calibration flag remains, so
            // the watch loop retries InitHardware on its next pass.
            lock (StateLock)
            {
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_RECEIVED;

                EVHWInitedArgs initargs = _args as EVHWInitedArgs;
                if (initargs.bOk)
                {
                    SLAMState |= SurphSLAMState.SLAM_SERVER_RPR_VALID;
                    LogInfo("Initialize success");
                }
                else
                {
                    SLAMState &= ~SurphSLAMState.SLAM_SERVER_RPR_VALID;
                    LogInfo("Initialize failed");
                }
            }
            this.ThreadEnded();
        }

        protected override void m_scan_OnScanInterrupted(object ob, EventArgs args)
        {
            this.LogInfo("Scan Stopped");
            this.ThreadEnded();
        }

        protected override void m_scan_OnScanFinished(object ob, EventArgs args)
        {
            this.LogInfo("Scan finished");
            this.ThreadEnded();
            // Both running flags are cleared whichever kind of scan finished.
            lock (StateLock)
            {
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING;
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING;
            }
        }

        public override void m_cameraStatusChanged(object _obj, EVCameraStatusArgs _arg)
        {

        }
        #endregion

        #region Commands

        public void Stop()
        {
            // Acts only while a static or mobile scan is flagged. STOP_SCAN_RUNNING makes
            // scannerReady refuse new scans until __stop returns, and the stop runs on its own
            // thread, so the caller does not wait for StopCurrentScan.
            lock (StateLock)
            {
                if ((SLAMState & SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING) == SurphSLAMState.SLAM_SERVER_STATIC_SCAN_RUNNING ||
                    (SLAMState & SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING) == SurphSLAMState.SLAM_SERVER_MOBILE_SCAN_RUNNING)
                {
                    SLAMState |= SurphSLAMState.SLAM_SERVER_STOP_SCAN_RUNNING;
                    m_thread = new Thread(new ParameterizedThreadStart(__stop));
                    m_thread.Name = "ThreadStopScan";
                    m_thread.Start(new object());
                }
            }
        }

        /// <summary>
        /// Clears only the stop flag; the scan running flags are left for m_scan_OnScanFinished.
        /// </summary>
        void __stop(object _obj)
        {
            scanner.StopCurrentScan();
            lock (StateLock)
            {
                SLAMState &= ~SurphSLAMState.SLAM_SERVER_STOP_SCAN_RUNNING;
            }
        }

        #endregion
    }
}
