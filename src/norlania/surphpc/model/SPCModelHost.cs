/*
 * Hosts the scanner model as a single-instance WCF service: clients change parameters, start
 * scans, move the azimuth, transfer files and poll state through it. InitLibrary builds the
 * SPHScanner, subscribes the notification handlers, starts a background thread and prepares the
 * first scan file name. The background loop polls removable media once a second, closes and
 * flushes log files, connects the scanner and starts hardware initialization. Initialization needs
 * an RPR configuration, taken from m_bxml or from rprProvider. Scanner and processing events
 * update the shared State flags, Progress, PanPos and the tick timestamps, which GetStateDetails
 * returns to polling clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Diagnostics;
using BsScanApi;
using BsEvScanApi;
using BsProcApi2D;
using melvania.sc.ScanLib;
using norlania.surphpc.ispc;
using norlania.lib.math.geom;
using norlania.lib.system;
using norlania.surphpc.registry;
using norlania.lib.math.hw.Camera;

using norlania.lib.math.scan;

using IBsScanApi;
using IBsMediaPlayer;
using IBsDeflection;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using MaintLib;
using norlania.lib.math.io;
using melvania.sc.SurphBridge;
using norlania.surphpc.media;
using JetBrains.Annotations;

namespace norlania.surphpc.model
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SPCModelHost : SurphaserModelBase, ISPCModel, ISurphaserModel
    {
        /// <summary>
        /// Current parameter set; starts with the shared default secondary options so
        /// SecondaryOptions is non-null before any client calls SetParams.
        /// </summary>
        private SurphaserParams _params = new SurphaserParams() { SecondaryOptions = defaultScanOptions };
        /// <summary>
        /// Fallback secondary options, used at construction and whenever SetParams receives params
        /// without SecondaryOptions.
        /// </summary>
        [NotNull]
        private static readonly ScanOptions defaultScanOptions = new ScanOptions()
        {
            MirrorDown = true,

            PreviewAutoExport = false,
            ForceFindZero = false,
            DeletePreview = false,
            PanRet = true
        };
        /// <summary>
        /// Source of RPR files by scanner ID; when null, GetRprFromRegistry sets RPRMissing and
        /// fails.
        /// </summary>
        public ISPCRprProvider rprProvider = null;
        public PreferencesWrapper MPrefWrapper;


        /// <summary>
        /// Azimuth position of the index mark reported by OnZeroMarkFound; SetZero rebases it onto
        /// the new zero and wraps it into 0..360.
        /// </summary>
        private double m_zero_idx = -500;
        /// <summary>
        /// Guid of the client that last called SetParams, returned by GetStateDetails so a client
        /// can tell whether it made the change itself.
        /// </summary>
        private string changingClientGuid;
        /// <summary>
        /// DateTime.Now tick counts that polling clients compare with stored values to see whether
        /// params or the live image have changed since their last poll.
        /// </summary>
        private long paramsTick = 0;
        private long imageReadyTicks = 0;
        private long imageUpdateTicks = 0;
        private long imageStartedTicks = 0;
        protected IScannerCalculator m_Calc = null;
        private bool b_found_zero = false;
        protected string m_strRpr;


        /// <summary>
        /// Scan naming parts read from application config: prefix, then DateTime.Now formatted with
        /// scanNameDate, then an optional _NNN counter, then the extension.
        /// </summary>
        private string scanFolderName = AppConfig.GetString("SPCModel.scanDirectory", "Scan");
        private string scanNamePrefix = AppConfig.GetString("SPCModel.scanNamePrefix", "Scan");
        private string scanNameDate = AppConfig.GetString("SPCModel.scanNameDate", "_yy_MM_dd_HH_mm");
        private string scanNameExt = AppConfig.GetString("SPCModel.scanNameExt", ".c3d");
        private string scanNamePreviewExt = AppConfig.GetString("SPCModel.scanNamePreviewExt", "_Preview.c3d");


        /// <summary>
        /// Name of the next full scan without its folder; kept in sync with
        /// MSurphaserParams.ScanFileName and previewScanFileName by SetScanFileNameEx.
        /// </summary>
        private string scanFileName = null;
        public ScannerConstants MScannerConstants;
        string converterString = "";
        /// <summary>
        /// Pixel-to-angle converter from the last finished preview, serialized into converterString
        /// for clients.
        /// </summary>
        private ScanRect m_iregCvt;
        /// <summary>
        /// Set when a preview scan starts, so finish and preview-end handlers report and delete the
        /// preview file rather than the main scan file.
        /// </summary>
        private bool in_preview = false;

        /// <summary>
        /// One-shot flags so media connect, disconnect and write-protect are logged and acted on
        /// once per transition, not on every poll.
        /// </summary>
        private bool ErrorDisconnectedNotified = false;
        private bool ConnectedNotified = false;
        /// <summary>
        /// Set once all three log files are closed and the volume has been flushed; cleared again
        /// as soon as any log reopens.
        /// </summary>
        private bool RemovableFlushed = false;

        /// <summary>
        /// Static stop flag for the background loop; set by _ShutDown and checked after each pass.
        /// </summary>
        protected static bool ShutDownRequested = false;

        /// <summary>
        /// Static state of the chunked file transfer: one open target file per process, reused
        /// across Transfer calls until the last packet closes it.
        /// </summary>
        private static BinaryWriter m_writer = null;
        private static FileStream m_stream = null;
        private static string m_filename = null;

        private Thread updateThread = null;

        public SPCModelHost()
        {

        }

        /// <summary>
        /// The scanner cast to its spherical type; null if the base scanner field holds another
        /// type or is not yet created.
        /// </summary>
        public SPHScanner ScannerSpherical { get { return scanner as SPHScanner; } }

        /// <summary>
        /// Battery of the spherical scanner, or null when there is none; GetStateDetails then
        /// reports an empty BatteryInfo.
        /// </summary>
        public ISmartBattery Bat
        {
            get
            {
                if (ScannerSpherical != null)
                    return ScannerSpherical.Battery;
                else
                    return null;
            }
        }

        /// <summary>
        /// Entry point for auto-connect mode: when _act is true the background loop keeps calling
        /// TryToConnectScanner(0) until a scanner is connected.
        /// </summary>
        public void InitializeModel(TextWriter sw, TextWriter swex, bool _act)
        {
            AutoConnect = _act;
            InitLibrary(sw, swex);
        }

        /// <summary>
        /// Entry point for a fixed scanner: auto-connect is off and the background loop retries
        /// TryToConnectScanner with this ID instead.
        /// </summary>
        public void InitializeModelForID(TextWriter sw, TextWriter swex, int _id)
        {
            AutoConnect = false;
            AutoConnectID = _id;
            InitLibrary(sw, swex);
        }

        /// <summary>
        /// Order matters: logging and notifiers first, then the scanner, the watch loop, the first
        /// file name and the params tick, and only then the connection attempt, so early events
        /// find their handlers and log writers ready.
        /// </summary>
        protected virtual void InitLibrary(TextWriter sw, TextWriter swex)
        {
            if (sw != null)
                ScannerBase.SetLog(sw, swex);
            logInf = swex;
            logX = sw;
            SPHScanner.InitializeNotifiers(false);
            InitializeNotificators();

            scanner = new SPHScanner();
            // Reads SecondaryOptions of the current params; before any SetParams these are the
            // defaults from the field initializer.
            scanner.DetailedLog = MSurphaserParams.SecondaryOptions.DetailedLog;

            StartBackgroundWatchLoop();

            NewScan();
            updateParamsTick();

            TryToConnectScanner(0);
        }

        /// <summary>
        /// Adds model-specific handlers on top of the base subscriptions; Dispose removes the same
        /// handlers, so the two lists must be kept in step.
        /// </summary>
        protected override void InitializeNotificators()
        {
            base.InitializeNotificators();
            m_SPHNotificator.OnScanProgress += m_scan_OnScanProgress;
            m_SPHNotificator.OnPanMoved += m_scan_OnPanMoved;
            m_SPHNotificator.OnZeroMarkFound += m_scan_OnZeroMarkFound;
            m_SPHNotificator.OnParkingComplete += scanner_OnParkingComplete;

            ProcessC3D2D.OnProgress += m_scan_OnProcProgress;
            ProcessC3D2D.OnProcPreviewEnd += this.ProcessC3D_OnProcPreviewEnd;

            // The same preview-end handler is also attached to SPHNotificator, so it may run from
            // either source and takes a lock.
            SPHNotificator.OnProcPreviewEnd += this.ProcessC3D_OnProcPreviewEnd;
            SPHNotificator.OnScanImageUpdated += Scan_OnImageUpdate;
            SPHNotificator.OnScanImageStatus += Scan_OnImageStatusChange;
        }




        #region Media Stuff

        /// <summary>
        /// Folder root of the removable drive as reported by media; used only in low-space log
        /// messages.
        /// </summary>
        private string mediaDrive { get { return media.GetRemovableDrive(); } }

        /// <summary>
        /// Free and total size in bytes, or 0 when no media object exists; a 0 makes
        /// scanCheckFreeSpace fail for any scan needing space.
        /// </summary>
        private long mediaFreeSpace
        {
            get
            {
                if (media != null)
                    return media.GetFreeSpace();
                else
                    return 0;
            }
        }

        private long mediaTotalSpace
        {
            get
            {
                if (media != null)
                    return media.GetTotalSize();
                else
                    return 0;
            }
        }

        /// <summary>
        /// Present only says a medium is inserted; ready is the check that NewScan and
        /// scanCheckFreeSpace require before writing.
        /// </summary>
        private bool mediaExist()
        {
            return media != null && media.IsMediaPresent();
        }

        private bool mediaReady()
        {
            return media != null && media.IsMediaReady();
        }

        #endregion

        #region Params and Preferences
        /// <summary>
        /// Setter ignores null, so the model always holds some params object.
        /// </summary>
        public SurphaserParams MSurphaserParams
        {
            get
            {
                return _params;
            }
            set
            {
                if (value == null)
                    return;
                _params = value;
            }
        }

        /// <summary>
        /// Set new parameters
        /// </summary>
        /// <param name="surphaserParams">new params values structure</param>
        /// <param name="_id">client Identification Guid</param>
        /// <param name="_timestamp"> timetamp value of current parameters set after changes</param>
        public void SetParams(SurphaserParams surphaserParams, string _id, out long _timestamp)
        {
            // The tick is taken before the copy so the caller's timestamp, the params'
            // TimeStampLastModified and GetStateDetails all report the same value.
            updateParamsTick();
            _timestamp = paramsTick;
            changingClientGuid = _id;
            if (MSurphaserParams == null)
                MSurphaserParams = new SurphaserParams();
            // Stores a deep copy so later edits by the caller do not change the model's params.
            MSurphaserParams = surphaserParams.DeepCopy();
            MSurphaserParams.TimeStampLastModified = paramsTick;
            if (MSurphaserParams.SecondaryOptions == null)
                MSurphaserParams.SecondaryOptions = defaultScanOptions;
        }

        /// <summary>
        /// Get current Model parameters
        /// </summary>
        public SurphaserParams GetParams()
        {
            // Stamps the current tick before returning so clients can compare it with the value
            // they got from SetParams or GetStateDetails.
            MSurphaserParams.TimeStampLastModified = paramsTick;
            return MSurphaserParams;
        }
        
        /// <summary>
        /// Falls back from the given bytes to the XML prefs held in params, then to prefs loaded by
        /// ParamsHelper; exceptions are only logged.
        /// </summary>
        public bool SavePreferences(byte[] _prefs, string fn)
        {
            try
            {
                if (_prefs == null)
                    _prefs = MSurphaserParams.XmlPrefs;
                if (_prefs == null)
                    ParamsHelper.LoadPrefs(logX, out _prefs);
                ParamsHelper.SavePreferences(logInf, _prefs);
            }
            catch ( Exception e)
            {
                logX.WriteLine("Error in SaveCurrentPreferences {0}", e);
            }

            return false;
        }

        /// <summary>
        /// Writes the XML prefs held in params; called at each scan start, with a null value only
        /// logged.
        /// </summary>
        public bool SaveCurrentPreferences()
        {
            try
            {
                if (MSurphaserParams.XmlPrefs != null)
                    ParamsHelper.SavePreferences(logInf, MSurphaserParams.XmlPrefs);
                else
                    logX.WriteLine("Error in SaveCurrentPreferences - null preferences");
            }
            catch (Exception e)
            {
                logX.WriteLine("Error in SaveCurrentPreferences {0}", e);
            }
            return false;
        }
        #endregion

        #region State checking Utils

        protected void updateParamsTick()
        {
            paramsTick = DateTime.Now.Ticks;
        }

        private void updateImageReadyTick()
        {
            imageReadyTicks = DateTime.Now.Ticks;
        }

        private void updateImageChangedTick()
        {
            imageUpdateTicks = DateTime.Now.Ticks;
        }

        private void updateImageStartedTick()
        {
            imageStartedTicks = DateTime.Now.Ticks;
        }
        #endregion



        #region Model interface implementation

        /// <summary>
        /// Get Core information
        /// </summary>
        public SPCState GetStateDetails(long pos, out long newPos, out string logData, out int progress,
            out long _paramsTicks, out long _imageTicks, out long _imageUpdateTicks, out long _imageStartedTicks,
            out string _id, string oldSessionID, out string _sessionID, out BatteryInfo _bi)
        {

            // A changed session ID means the log buffer restarted, so the read position is reset
            // and the client receives the log from its start.
            if (oldSessionID != null && !oldSessionID.Equals(sessionID))
            {
                pos = 0;
            }

            // newPos is the position to pass back on the next call, so each poll returns only log
            // text written since the previous one.
            if (logInfWrapper != null)
            {
                logData = logInfWrapper.GetLogData(pos, out newPos);
            }
            else
            {
                newPos = 0;
                logData = "";
            }
            progress = Progress;

            _paramsTicks = paramsTick;
            _imageTicks = imageReadyTicks;
            _imageStartedTicks = imageStartedTicks;
            _imageUpdateTicks = imageUpdateTicks;
            _id = changingClientGuid;
            _sessionID = sessionID;
            if (Bat != null)
            {
                _bi = Bat.FillBatteryInfo();
            }
            else
            {
                _bi = new BatteryInfo();
            }


            // Sets or clears OverBatteryRange on every poll: a battery in use whose TimeToEmpty
            // divided by 60 is below BatteryWarningTime raises it, e.g. TimeToEmpty 600 gives 10,
            // under a warning time of 15.
            if (_bi.InUse && _bi.TimeToEmpty / 60.0 < MSurphaserParams.BatteryWarningTime)
            {
                State |= SPCState.OverBatteryRange;
            }
            else
            {
                State &= ~SPCState.OverBatteryRange;
            }

            return GetState();
        }



        /// <summary>
        /// Loading RPR from file
        /// </summary>
        /// <param name="id">scanner ID</param>
        /// <param name="bxml">out variable to receive rpr</param>
        public bool GetRprFromRegistry(int id, out byte[] bxml)
        {
            // bxml stays null on every failure path; only a missing provider sets RPRMissing here,
            // and callers set it for the other failures.
            bxml = null;
            if (rprProvider == null)
            {
                State |= SPCState.RPRMissing;
                return false;
            }
            string _short;
            m_strRpr = GetRprX(id, out _short);
            if (m_strRpr == null)
            {
                LogInfo("No rpr configuration for Scanner ID: " + id);
                return false;
            }
            LogInfo(string.Format("Loading scanner configuration file: {0}", _short));
            // Reads the whole RPR file named by the provider into bxml with a single Read call;
            // m_strRpr keeps the path for LoadRprFromByteArray.
            System.IO.FileStream fs = System.IO.File.OpenRead(m_strRpr);
            bxml = new byte[fs.Length];
            fs.Read(bxml, 0, (int)fs.Length);
            fs.Close();
            return true;
        }

        /// <summary>
        /// Chunked upload into the temp folder: status 0 opens a file named by the bytes of data,
        /// other statuses append data, status 2 also closes the file, and status 3 compares a
        /// RIPEMD-160 hash of the written file with the hash sent in data.
        /// </summary>
        public bool Transfer(byte[] data, int len, int status)
        {
            try
            {
                if (status == 0)
                {
                    string name = "";
                    // Each byte becomes one char, so the name is read as single-byte text; only
                    // the first len bytes are used.
                    for (int i = 0; i < len; i++)
                    {
                        name += (char)data[i];
                    }

                    var tempFolderPath = ParamsHelper.SEnvironment.TemporaryFolderPath;
                    string target = Path.Combine(tempFolderPath, name);
                    // Refuses names that resolve outside the temporary folder, such as ones
                    // containing ".." parts or rooted paths, before any file is created.
                    if (!IsInsideFolder(tempFolderPath, target))
                    {
                        LogInfo("Error: transfer file name outside of temporary folder: " + name);
                        return false;
                    }

                    // A transfer still open from an earlier start is closed before the new target
                    // is created.
                    if (m_writer != null)
                    {
                        m_stream.Close();
                        m_writer.Close();
                    }
                    m_filename = target;
                    m_stream = System.IO.File.Open(m_filename, System.IO.FileMode.Create);
                    m_writer = new System.IO.BinaryWriter(m_stream);
                    return true;
                }
                else if (status == 3)     // check sum 
                {
                    // Hashes the finished file by reopening it by name; this needs the status 2
                    // packet to have closed the writer first.
                    FileStream ostream = System.IO.File.Open(m_filename, System.IO.FileMode.Open);
#pragma warning disable CA5350 // Do Not Use Weak Cryptographic Algorithms
                    RIPEMD160 hasher = System.Security.Cryptography.RIPEMD160.Create();
#pragma warning restore CA5350 // Do Not Use Weak Cryptographic Algorithms
                    byte[] crc = hasher.ComputeHash(ostream);
                    ostream.Close();
                    string scrc = CRC32.ByteArray2String(crc);
                    System.Console.WriteLine("hash of {0}, {1}", m_filename, scrc);
                    // The sent hash is converted with the same ByteArray2String helper so both
                    // sides compare as strings.
                    string scrcd = CRC32.ByteArray2String(data);
                    return (scrc == scrcd);
                }
                else
                {
                    // A full buffer is written in one call; a partial one is written byte by byte
                    // so only its first len bytes reach the file.
                    if (len == data.Length)
                        m_writer.Write(data);
                    else
                    {
                        for (int i = 0; i < len; i++)
                            m_writer.Write(data[i]);
                    }

                }
                // Status 2 runs after its data was written in the branch above, so the final
                // packet still carries payload.
                if (status == 2)   // last packet
                {
                    m_stream.Close();
                    m_writer.Close();
                    m_writer = null;
                    m_stream = null;
                    logInf.WriteLine("File transfered");
                }
            }
            catch (Exception ex)
            {
                LogInfo("Error:" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Full path of the last transfer target, set at status 0 and kept after the transfer ends.
        /// </summary>
        public string TransferedFileName()
        {
            return m_filename;
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator, so a sibling such
        /// as Temp2 does not pass as inside Temp; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Scan Param Spec Mode parameters

        /// <summary>
        /// Asks the provider for the RPR path of this ID, with _short as the short name used in
        /// logs; virtual so hosts can supply RPRs another way.
        /// </summary>
        protected virtual string GetRprX(int id, out string _short)
        {
            return rprProvider.GetRPR(Convert.ToString(id), out _short);
        }

        /// <summary>
        /// Load next scanner RPR from the registry
        /// This function is required to recover from the situation when previous session scanner is absent
        /// It is not used in the general case, as current RPR is supplied by Scanners DeviceID from the 
        /// model wrapper
        /// </summary>
        public override bool InitHardware()
        {
            // VerifyConnection returns -1 when no scanner answers; otherwise its result is the ID
            // used for the registry lookup.
            int _id = VerifyConnection();

            if (_id == -1)
            {
                LogInfo("No scanner connected to initialize");
                return false;
            }

            bool fOk = false;
            // An RPR already held in m_bxml is tried first; if it fails to load, UseRegistryForRPR
            // decides between giving up and falling back to the registry.
            if (m_bxml != null)
            {
                fOk = ScannerBase.LoadRprFromByteArray(m_bxml, ScannerBase.LogWriter, m_strRpr);
                if (!fOk)
                {
                    if (!UseRegistryForRPR)
                    {
                        LogInfo(string.Format("Failed to load rpr for {0} - can  not initialize", _id));
                        State |= SPCState.RPRMissing;
                        return false;
                    }
                    else
                    {
                        LogInfo(string.Format("Failed to load rpr for {0} - will try to get rpr from registry", _id));
                        m_bxml = null;
                    }
                }
            }
            // Registry path: load the bytes, then parse them; a parse failure clears m_bxml so the
            // next attempt reads the registry again.
            if (m_bxml == null)
            {
                if (!GetRprFromRegistry(_id, out m_bxml))
                {
                    LogInfo(string.Format("No rpr information available in registry for Scanner {0} - can  not initialize", _id));
                    State |= SPCState.RPRMissing;
                    return false;
                }
                fOk = ScannerBase.LoadRprFromByteArray(m_bxml, ScannerBase.LogWriter, m_strRpr);
                if (!fOk)
                {
                    m_bxml = null;
                    LogInfo(string.Format("Failed to load rpr from registry for {0} - can  not initialize", _id));
                    State |= SPCState.RPRMissing;
                    return false;
                }
                State &= ~SPCState.RPRMissing;
            }
            // The RPR must pass CheckRpr before hardware init; InitHardwareX then runs with the
            // done flag cleared, and the result arrives later in m_scan_OnHWInited, so true only
            // means init was started.
            if (!ScannerBase.CheckRpr())
                return false;

            ((SPHScanner)scanner).m_HardwareInitDone = false;
            ((SPHScanner)scanner).InitHardwareX();
            return true;
        }

        public void SetWorkFolder(string path)
        {
            media.SetApplicationFolder(path);
        }

        /// <summary>
        /// Registers an RPR file with the provider, keyed by the connected scanner's ID or null
        /// when no scanner is connected, then reloads it and starts hardware init.
        /// </summary>
        public virtual bool RegisterRprFile(string path)
        {
            logInf.WriteLine("Registering rpr file " + path);
            if (!File.Exists(path))
            {
                logInf.WriteLine("File " + path + " does not exist");
                return false;
            }
            bool rc = false;
            string id = null;
            int scId = -1;
            // ID is taken only when the scanner is flagged connected; otherwise id stays null and
            // scId stays -1.
            if (State.HasFlag(SPCState.ScannerConnected) && scanner != null)
            {
                scId = scanner.ScannerID();
                id = scId.ToString();
            }
            logInf.WriteLine("scId = " + (id == null ? "null" : id));
            if (rprProvider.SetRPR(id, path))
            {
                logInf.WriteLine("Rpr registered");
                // Clearing Initialized makes the background loop initialize again if no init is
                // started below.
                State &= ~SPCState.Initialized;
                if (State.HasFlag(SPCState.ScannerConnected))
                {
                    // Locks the model like the background loop so the two cannot start
                    // InitHardware at the same time; InitializeRequested stops a second start.
                    lock (this)
                    {
                        if (!GetRprFromRegistry(scId, out m_bxml))
                        {
                            State |= SPCState.RPRMissing;
                            return false;
                        }
                        if (!ScannerBase.LoadRprFromByteArray(m_bxml, ScannerBase.LogWriter, m_strRpr))
                        {
                            State |= SPCState.RPRMissing;
                            return false;
                        }

                        if (!State.HasFlag(SPCState.InitializeRequested))
                        {
                            State &= ~SPCState.RPRMissing;
                            State |= SPCState.InitializeRequested;
                            bool _OK = InitHardware();
                            if (!_OK)
                                State &= ~SPCState.InitializeRequested;
                            // rc is true only when this call started an init; a registered RPR
                            // without a connected scanner, or an init already pending, returns
                            // false.
                            rc = true;
                        }
                    }
                }
            }
            else
            {
                logInf.WriteLine("Registeration failed");
            }

            // On the embedded server the source file is deleted after registration, whether or not
            // it succeeded.
            if (IsEmbedded() && File.Exists(path))
                File.Delete(path);
            return rc;
        }

        /// <summary>
        /// Creates New yet not saved file of scanResult and move to new measurement configuration.
        /// </summary>
        public virtual void NewScan()
        {
            // Checks media state first; without ready media nothing changes, so the last scan's
            // flags and file name stay as they were.
            try
            {
                ChekMediaStateChange();
                if (!mediaReady())
                    return;
            }
            catch (Exception e)
            {
                LogError("Error in GetRemovableDrive: " + e.Message);
                return;
            }
            // Clears the completion and image-failure flags left by the last scan before choosing
            // a new file name.
            State &= ~(SPCState.ScanComplete | SPCState.UnableToBuildColorImage | SPCState.UnableToBuildDistImage);
            // force=true always generates a fresh time-based name, even if the current one is
            // unused.
            scanNewFileName(true);
            ScannerSpherical.NewScan();
        }

        /// <summary>
        /// Transformes parametrization of regions in pixels in angular terms in degrees
        /// </summary>
        /// <param name="inr">Pixel regions for spherical image </param>
        /// <param name="pixConverter">String parameter to define transformation between coordinates</param>
        [CanBeNull]
        public double[] ConvertPixelsToRegions(SPCRectangle[] inr, string pixConverter)
        {
            // Converts client rectangles in image pixels into a flat array of angular regions,
            // using the converter string from a preview.
            if (inr == null) 
            { 
                LogError("ConvertPixelsToRegions: called with null SPCRectangle[] inr"); 
                return null; 
            }
            // Null or empty converter strings and unparsable ones are logged here and end in a
            // null result.
            ScanRect _cvt = ParseConverterString(pixConverter, "ConvertPixelsToRegions");
            if (_cvt == null) 
                return null;
            ZPolygon _zpol;
            scanFillPolygon(out _zpol, inr, _cvt.ScanRectData);
            if (_zpol == null) 
            { 
                LogError("ConvertPixelsToRegions: scanFillPolygon returned null"); 
                return null;
            }
            return _zpol.ToArray();
        }

        private ScanRect ParseConverterString(string pixConverter, string funcname)
        {
            if (string.IsNullOrEmpty(pixConverter)) 
            { 
                LogError(funcname + ": called with null pixConverter"); 
                return null; 
            }
            ScanRect _cvt = ScanRect.LoadFromString(pixConverter);
            if (_cvt == null) 
            { 
                LogError(funcname + ": ScanRect.LoadFromString returned null"); 
                return null; 
            }
            return _cvt;
        }

        /// <summary>
        /// Builds a comma-separated converter context for a preview image of NX by NY pixels
        /// spanning width degrees; e.g. NX=808, NY=100, width=360 gives w=400, h=400, v0=100,
        /// x=408, so "808,100,400,400,408,400,400,-400,-400,100,-1".
        /// </summary>
        public string GeneratePreviewPixtureContext(int NX, int NY, double width)
        {
            int dw = 8;
            int w = (NX - dw) / 2;
            // w*360 is an int product divided by a double, rounded half up to the nearest whole
            // pixel.
            int h = (int)(w * 360 / (width) + 0.5);
            int v0 = h / 2 - NY;
            int x = w + dw;
            return string.Join(",",
                    NX, NY,
                    w, w,
                    (x), h,
                    h, (-w), (-w), v0,
                    // by agreement format -1
                    -1
                   );
        }


        /// <summary>
        /// Transformes pixel points into angular terms in degrees
        /// </summary>
        /// <param name="points">Pixel points for spherical image </param>
        /// <param name="pixConverter">String parameter to define transformation between coordinates</param>
        [CanBeNull]
        public double[] ConvertPixelsToAngles(int[] points, string pixConverter)
        {
            // Points are flat x,y pairs; the result holds the matching u,v angles in degrees in
            // the same order.
            if (points == null) 
            { 
                LogError("ConvertPixelsToAngles: called with null SPCRectangle[] inr"); 
                return null; 
            }
            ScanRect _cvt = ParseConverterString(pixConverter, "ConvertPixelsToAngles");
            if (_cvt == null) 
                return null;
            double[] rc = convertPixelsToAngles(points, _cvt.ScanRectData);
            if (rc == null) 
            { 
                LogError("ConvertPixelsToAngles: scanFillPolygon returned null"); 
                return null;
            }
            return rc;
        }

        /// <param name="points">Angular points in degrees</param>
        /// <param name="pixConverter">String parameter to define transformation between coordinates</param>
        [CanBeNull]
        public int[] ConvertAnglesToPixels(double[] points, string pixConverter)
        {
            // Angles are flat u,v pairs in degrees; pairs outside the converter's image come back
            // as -1,-1.
            if (points == null)
            {
                LogError("ConvertAnglesToPixels: called with null SPCRectangle[] inr");
                return null;
            }
            // The name passed here only appears in ParseConverterString's error log messages.
            ScanRect _cvt = ParseConverterString(pixConverter, "ConvertPixelsToRegions");
            if (_cvt == null)
                return null;
            int[] rc = convertAnglesToPixels(points, _cvt.ScanRectData);
            if (rc == null)
            {
                LogError("ConvertAnglesToPixels: scanFillPolygon returned null");
                return null;
            }
            return rc;
        }

        #endregion


        #region Scan Param

        /// <summary>
        /// START SCANNING
        /// </summary>
        /// <param name="_scanPars">scan mode parameters</param>
        public bool Scan(ScanModeParams _scanPars)
        {
            return _Scan(_scanPars);
        }


        /// <summary>
        /// Scan according to preset
        /// </summary>
        public bool ScanFromPreset()
        {
            return _Scan(MSurphaserParams.ScanParams);
        }

        /// <summary>
        /// Scan start sequence: reject if a scan or tilt is active, configure the calculator, build
        /// options, check free space, pick the file name, set ScanActive, save prefs, then launch;
        /// each early exit returns false.
        /// </summary>
        private bool _Scan(ScanModeParams _scanPars)
        {
            if (!scanReady())
            {
                LogInfo("Scanner busy");
                return false;
            }
            LogInfo(_scanPars.IsPreview ? "Preview Scan " : "Scan");
            GetCalculator().SetConfiguration(_scanPars, _scanPars.ConfigurationName);
            scanFillOptions();
            // Every scan is coregistered; previews also get PREVIEW, which reaches
            // SphericalScanData through scanOptions.
            scanOptions = scanOptions | ScanCalibrationOptions.COREGISTRATE;
            if (_scanPars.IsPreview)
            {
                scanOptions = scanOptions | ScanCalibrationOptions.PREVIEW;
            }
            // On low space the scan never starts; ScanActive and ScanComplete are cleared and
            // LowDiskSpace stays set until a later check passes.
            if (!scanCheckFreeSpace(_scanPars))
            {
                State &= ~SPCState.ScanActive;
                State &= ~SPCState.ScanComplete;
                State |= SPCState.LowDiskSpace;
                return false;
            }
            State &= ~SPCState.LowDiskSpace;

            try
            {
                // Keeps the current name unless it is missing or its file already exists, so a
                // repeated scan does not overwrite a saved one.
                scanNewFileName(false);
                if (_scanPars.IsPreview)
                {
                    // A preview always writes to the same fixed preview name, so any earlier
                    // preview file is deleted first.
                    scanPath = getScanNamePath(previewScanFileName);
                    File.Delete(scanPath);
                    in_preview = true;
                }
                else
                {
                    // Main scans go through GetScanFileName, which regenerates the time-based name
                    // at this moment.
                    scanPath = getScanNamePath(GetScanFileName());
                }
                State |= SPCState.ScanActive;
                State &= ~SPCState.ScanComplete;
                // Failing to save preferences is logged but does not stop the scan.
                try
                {
                    SaveCurrentPreferences();
                }
                catch (Exception e)
                {
                    logInf.WriteLine("Exception during preferences save " + e.ToString());
                }
            }
            catch (Exception e)
            {
                logInf.WriteLine("Exception in Scan during filename generation " + e.ToString());
                State &= ~SPCState.ScanActive;
                return false;
            }
            // Launch happens outside the try, after ScanActive is set; its own exceptions are
            // caught inside scan, and ScanActive is then cleared only by a later scanner event.
            scan(_scanPars);

            return true;
        }

        /// <summary>
        /// Last percentage from the scan or processing progress events; Park resets it to 0.
        /// </summary>
        private int Progress { get; set; }

        private norlania.surphpc.ispc.SPCRectangle[] Rects { get; set; }

        /// <summary>
        /// Azimuth in degrees reported by the last OnPanMoved event; SetZero resets it to 0.
        /// </summary>
        private double PanPos { get; set; }

        public int GetProgress()
        {
            return Progress;
        }

        public double GetPanPosition()
        {
            return PanPos;
        }

        /// <summary>
        /// Preview file name derived from scanFileName by SetScanFileNameEx.
        /// </summary>
        private string previewScanFileName { get; set; }

        private string getScanNamePath(string scanName)
        {
            return Path.Combine(GetScanDirectory(), scanName);
        }

        /// <summary>
        /// Get name of file for next scanResult
        /// </summary>
        /// <returns>file name</returns>
        public string GetScanFileName()
        {
            // Locks the current params object; the name is regenerated on each call and the
            // derived names are updated only when it changed.
            lock (MSurphaserParams)
            {
                try
                {
                    string oldFileName = scanFileName;
                    scanFileName = scanGenerateNewFileName();
                    if (string.IsNullOrEmpty(oldFileName) || !oldFileName.Equals(scanFileName))
                        SetScanFileNameEx(scanFileName);

                    return scanFileName;
                }
                catch (Exception e)
                {
                    LogInfo("Exception in GetScanFileName " + e.ToString());
                    return "";
                }
            }
        }

        /// <summary>
        /// Picks the name for the next scan, restoring a missing prefix from the current name
        /// first.
        /// </summary>
        protected void scanNewFileName(bool force)
        {
            string currentFileName = "scan.c3d";
            lock (MSurphaserParams)
            {
                currentFileName = scanFileName;
                // A blank configured prefix is taken from the current file name, or "Scan" if
                // there is none.
                if (string.IsNullOrWhiteSpace(scanNamePrefix))
                {
                    if (!string.IsNullOrWhiteSpace(currentFileName))
                        scanNamePrefix = GetFilePrefix(currentFileName);
                    else
                        scanNamePrefix = "Scan";
                }
                // Only a missing name, a forced call, or a name whose file already exists makes a
                // new name; otherwise the current one is kept.
                if (currentFileName == null || force || ScanExists(currentFileName))
                {
                    currentFileName = scanGenerateNewFileName();
                }
                scanFileName = currentFileName;

                SetScanFileNameEx(currentFileName);
            }
        }

        /// <summary>
        /// Sets both names and mirrors the scan name into params; e.g. "Scan_24.c3d" gives preview
        /// "Scan_24_Preview.c3d", and a name without the extension, such as "foo", gives
        /// "foo_Preview.c3d".
        /// </summary>
        public void SetScanFileNameEx(string fileName)
        {
            previewScanFileName = scanFileName = fileName;
            if (previewScanFileName.EndsWith(scanNameExt))
                previewScanFileName = scanFileName.Substring(0, scanFileName.Length - scanNameExt.Length);
            previewScanFileName += scanNamePreviewExt;
            MSurphaserParams.ScanFileName = scanFileName;
            MSurphaserParams.TimeStampLastModified = paramsTick;
        }

        /// <summary>
        /// A client-chosen name also sets the prefix used for later generated names, e.g.
        /// "Site_01.c3d" makes later names start with "Site".
        /// </summary>
        public void SetScanFileName(string fileName)
        {
            lock (MSurphaserParams)
            {
                scanNamePrefix = GetFilePrefix(fileName);
                previewScanFileName = scanFileName = fileName;
                SetScanFileNameEx(fileName);
            }
        }

        /// <summary>
        /// Checking existence of file with scanResult result
        /// </summary>
        /// <param name="fn">file name</param>
        /// <returns>true if scanResult file with such name is already present on available disk</returns>
        private bool ScanExists(string fn)
        {
            // Returns false rather than throwing when the folder is unknown or the check fails, so
            // the caller keeps the current name.
            try
            {
                string _dir = GetScanDirectory();
                if (string.IsNullOrEmpty(_dir))
                    return false;
                return System.IO.File.Exists(System.IO.Path.Combine(_dir, fn));
            }
            catch (Exception e)
            {
                LogInfo("Exception in ScanExists " + e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Unmounts media and removes every handler that InitializeNotificators added, so static
        /// notifiers no longer hold this instance.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (media != null)
                media.DismountAll();
            m_SPHNotificator.OnScanProgress -= m_scan_OnScanProgress;
            m_SPHNotificator.OnPanMoved -= m_scan_OnPanMoved;
            m_SPHNotificator.OnZeroMarkFound -= m_scan_OnZeroMarkFound;
            m_SPHNotificator.OnParkingComplete -= scanner_OnParkingComplete;

            ProcessC3D2D.OnProgress -= m_scan_OnProcProgress;
            ProcessC3D2D.OnProcPreviewEnd -= this.ProcessC3D_OnProcPreviewEnd;

            SPHNotificator.OnProcPreviewEnd -= this.ProcessC3D_OnProcPreviewEnd;
            SPHNotificator.OnScanImageUpdated -= Scan_OnImageUpdate;
            SPHNotificator.OnScanImageStatus -= Scan_OnImageStatusChange;
        }

        /// <summary>
        /// Folder where scans, previews and snapshots are written, as given by the media object.
        /// </summary>
        public virtual string GetScanDirectory()
        {
            return media.GetC3DPath();
        }
        /// <summary>
        /// Changes path to save measurement data
        /// By default C3D format is used.
        /// </summary>
        /// <param name="_dir">path to folder within removable media</param>
        /// <returns>false for embedded server, otherwise true</returns>
        public bool SetScanDirectory(string _dir)
        {
            if (IsEmbedded())
            {
                LogError("Can not change work folder for embedded server");
                return false;
            }
            if (string.IsNullOrEmpty(_dir))
                LogError(string.Format("bad directory in SetScanDirectory {0}", _dir));
            media.SetC3DPath(_dir);
            return true;
        }

        /// <summary>
        /// Builds prefix plus formatted current time plus ".c3d"; when files starting with that
        /// base exist, adds the next three-digit counter, e.g. after "…_003.c3d" the result is
        /// "…_004.c3d".
        /// </summary>
        private string scanGenerateNewFileName()
        {
            string rootDrive = null;
            if (string.IsNullOrEmpty(scanNamePrefix))
                scanNamePrefix = "Scan";
            string start = scanNamePrefix;
            string nm = start + DateTime.Now.ToString(scanNameDate);
            try
            {
                // Refreshes scanFileName from params when unset and strips any folder part, as a
                // side effect of name generation.
                if (scanFileName == null)
                    scanFileName = MSurphaserParams.ScanFileName;
                if (scanFileName != null)
                    scanFileName = Path.GetFileName(scanFileName);
                rootDrive = GetScanDirectory();
                // An unknown folder, or one whose path starts with '?', skips the folder search
                // and returns the plain base name.
                if (string.IsNullOrEmpty(rootDrive) || rootDrive[0] == '?')
                {
                    return nm + ".c3d";
                }
                string[] files = Directory.GetFiles(rootDrive, nm + "*.c3d");
                if (files.Length > 0)
                {
                    int fileNo = 0;
                    int L = nm.Length;
                    foreach (string s in files)
                    {
                        // A match with no numeric suffix yields -1, so a lone base file makes the
                        // next counter 000.
                        fileNo = Math.Max(fileNo, GetFileSuffix(s.Substring(L)) + 1);
                    }

                    string fn = nm + "_" + fileNo.ToString("D3") + ".c3d";
                    return fn;
                }
                return nm + ".c3d";
            }
            catch (Exception e)
            {
                LogError(string.Format("Error in scanGenerateNewFileName: drv={0}, err={1}", rootDrive, e.ToString()));
                return nm + ".c3d";
            }

        }
        #endregion

        #region Scan Implementation

        public bool IsEmbedded()
        {
            return Embedded;
        }

        /// <summary>
        /// Takes the text between the last '_' and a four-character extension, e.g. "_003.c3d"
        /// gives 3; anything not numeric gives -1.
        /// </summary>
        private int GetFileSuffix(string fn)
        {
            int idx = fn.LastIndexOf('_');
            int rc;
            if (!int.TryParse(fn.Substring(idx + 1, fn.Length - 5 - idx), out rc))
                rc = -1;
            return rc;
        }

        /// <summary>
        /// Prefix is the part before the first '_' or, without one, before the first '.'; e.g.
        /// "Scan_24.c3d" gives "Scan", "Site.c3d" gives "Site", and a name without either, or
        /// starting with both, comes back whole.
        /// </summary>
        private string GetFilePrefix(string fn)
        {
            int idx = fn.IndexOf('_');
            if (idx <= 0)
            {
                idx = fn.IndexOf('.');
                if (idx <= 0)
                    return fn;
            }
            return fn.Substring(0, idx);
        }
        /// <summary>
        /// Launch start
        /// </summary>
        private void scan(ScanModeParams _scanPars)
        {
            // Copies the zero-search and sound options into the scanner before launch; exceptions
            // are logged as a failed scan and not rethrown.
            try
            {
                scanner.ForceFindZero = MSurphaserParams.SecondaryOptions.ForceFindZero;
                scanner.ScanSound = MSurphaserParams.SecondaryOptions.SoundOn;
                LogInfo("Scan Started");
                scanPolygonStart(MSurphaserParams, _scanPars);
            }
            catch (Exception e)
            {
                LogInfo("Scan Failed");
                HWEnv.WriteErrorLine("Exception during Scan {0}", e);
            }
        }

 
        public string scanPath { get; set; }

        public ScanCalibrationOptions scanOptions { get; set; }

        /// <summary>
        /// Initiate the polygonal scanResult
        /// </summary>
        /// <param name="_pars"></param>
        /// <param name="_scanPars">scan mode parameters with scan areas in angle coordinates</param>
        private void scanPolygonStart(SurphaserParams _pars,  ScanModeParams _scanPars)
        {
            // Packs densities, configuration, options, output path and camera settings into the
            // request handed to the spherical scanner.
            SphericalScanData sph = new SphericalScanData
            {
                HDens = _scanPars.HDens,
                Configuration = _scanPars.ConfigurationName,
                VDens = _scanPars.VDens,
                m_ScanOptions = scanOptions,
                StopMirrorAfterScan = scanner.StopMirrorAfterScan,
                ScanFileName = scanPath,
                IsPreviewScan = _scanPars.IsPreview,
                ScanCameraParams = _pars.CameraOptions
            };
            ScanRegion areaPreview;
            // Converts the degree regions into scanner units and also returns the preview area and
            // mask filled into sph.
            double[][] _areas = SPHScanner.ToUnits(ZPolygon.FromArray(_scanPars.ScanRegions), out areaPreview, out sph.m_Mask);
            sph.Areas.Init(_areas);
            sph.PreviewData = areaPreview;
            // Live image is built at a fixed resolution setting of 4 while scanning.
            sph.UseRTImageResolution = true;
            sph.RTImageResolution = 4;
            sph.m_ScanOptions |= ScanCalibrationOptions.COREGISTRATE;
            sph.CalibrationOptions = ScannerBase.ConvertCalibrOptions(sph.m_ScanOptions);
            IScanner scn = scanner as IScanner;
            IScannerCalculator calc = GetCalculator();
            // Density is corrected in _scanPars by ref, and only afterwards logged, so the logged
            // values are the corrected ones.
            calc.CorrectAndSetDensity(ref _scanPars);
            ZPolygon _areasDegrees = ZPolygon.FromArray(_scanPars.ScanRegions);
            LogInfo(string.Format("Areas {0} Sector {1}", _areasDegrees.NRegions, _areasDegrees.Sector()));
            LogInfo(string.Format("Configuration {0:F0}x{1:F0} [{2}] ", _scanPars.HDens, _scanPars.VDens, _scanPars.ConfigurationName));

            LogInfo(string.Format("File {0}", scanPath));
            // Any nonzero TiltMode forces a tilt measurement; mode 1 is reset to 0 so it applies
            // to one scan only, while other values stay set.
            if (TiltMode != 0)
                (scn as SPHScanner).ForceTiltForNextScan();
            if (TiltMode == 1)
                TiltMode = 0;
            scn.LogObject = logXWrapper;
            (scn as IScannerSpherical).LaunchScanPolygon(sph);
        }

        /// <summary>
        /// Is it ok to scan
        /// </summary>
        /// <returns>true if Model is ready for measurement</returns>
        private bool scanReady()
        {
            // A scan may start only when neither ScanActive nor ScanTilt is set.
            if (State.HasFlag(SPCState.ScanActive) || State.HasFlag(SPCState.ScanTilt))
                return false;
            return true;
        }

        /// <summary>
        /// Evaluate if there is enough space to save result of scanResult.
        /// </summary>
        /// <returns>false if the free space is not enough</returns>
        private bool scanCheckFreeSpace(ScanModeParams _scanPars)
        {
            var pars = _scanPars;
            double[] _areas = _scanPars.ScanRegions;
            ZPolygon scanPolygon = ZPolygon.FromArray(_areas);
            try
            {
                if (!mediaReady())
                    return false;

                long N = 0;
                double volume = 0;
                double duration = 0;
                IScanner scn = scanner as IScanner;
                if (scn == null)
                    return false;
                IScannerCalculator calc;
                try
                {
                    calc = ((scn as IScannerSpherical).GetCalculator(null));
                }
                catch (Exception e)
                {
                    HWEnv.WriteLine("Error creating Calculator {0}", e);
                    return false;
                }

                calc.GetScanEstimations(ref pars, out duration, out N, out volume);
                // Required size is volume in MiB plus 2 MiB, truncated; e.g. 524288000 bytes gives
                // 502 against free bytes divided by 1048576.
                long reqSpace = (long)(volume / (1024 * 1024) + 2);
                long space = (mediaFreeSpace) / (1024 * 1024);
                LogInfo(string.Format("Space required to store scan data: {0} MB", reqSpace));
                LogInfo(string.Format("Scan duration estimation: {0:F0} s", duration));
                LogInfo(string.Format("Points:{0}", N));
                if (reqSpace > space)
                {
                    LogInfo("Warning: Disk free space may be not enough");
                    LogInfo(string.Format("Available space to current user on drive {0}: {1} MB", mediaDrive, space));
                    LogInfo(string.Format("Total size of drive: {0} MB ", mediaTotalSpace / (1024 * 1024)));
                    return false;
                }
            }
            catch (Exception e)
            {
                LogError("Error:" + e.Message);
            }
            return true;
        }

        //	if frames are used, the frames are converted into polygon
        static private bool scanFillPolygon(out ZPolygon _scanPolygon, SPCRectangle[] _Rects, ScanRectData _cvtData)
        {
            // Each rectangle goes to pixels, then to a degree row ordered left, right, bottom,
            // top, which becomes one region of the polygon.
            int[][] _rectsp = _Rects.Select(r => r.toPixels()).ToArray();
            double[][] _rectsDegrees = ScanRect.RegionsToDegrees(_cvtData, _rectsp, true);
            _scanPolygon = new ZPolygon();
            foreach (double[] r in _rectsDegrees)
            {
                ScanRegion _a = new ScanRegion();
                _a.Left = r[0];
                _a.Right = r[1];
                _a.Top = r[3];
                _a.Bottom = r[2];
                _scanPolygon.AddRegion(_a);
            }
            return true;
        }

        private double[] convertPixelsToAngles(int[] points, ScanRectData rect)
        {
            // Works on x,y pairs; an odd trailing value is dropped because N is rounded down.
            int N = points.Length / 2;
            double[] rc = new double[2 * N];
            double _u = 0, _v = 0;
            for (int i = 0; i < N; i++)
            {
                ScanRect.GetUVDeg(rect, points[2 * i], points[2 * i + 1], ref _u, ref _v);
                rc[2 * i] = _u;
                rc[2 * i + 1] = _v;
            }
            return rc;
        }

        private int[] convertAnglesToPixels(double[] points, ScanRectData rect)
        {
            int N = points.Length / 2;
            int[] rc = new int[2 * N];
            int _x = 0, _y = 0;
            for (int i = 0; i < N; i++)
            {
                // GetXYDeg reports whether the angle falls in the image; outside points are
                // written as -1,-1.
                bool _inside = ScanRect.GetXYDeg(rect, points[2 * i], points[2 * i + 1], ref _x, ref _y);
                if (!_inside)
                    _x = _y = -1;
                rc[2 * i] = _x;
                rc[2 * i + 1] = _y;
            }
            return rc;
        }
        #endregion



        /// <summary>
        /// Copy sbtarting calibration options from the scanResult parameters structure
        /// </summary>
        private void scanFillOptions()
        {
            // PanRet decides PANORAMIC: it is set and then toggled off when PanRet is false;
            // CALIBPIX is always added.
            scanOptions = ScanCalibrationOptions.PANORAMIC;
            if (!MSurphaserParams.SecondaryOptions.PanRet)
                scanOptions ^= ScanCalibrationOptions.PANORAMIC;

            scanOptions |= ScanCalibrationOptions.CALIBPIX;
        }
        #region SCANNER PANEL SIMULATION

        /// <summary>
        /// fires when scanner is ready for start scanning
        /// </summary>
        /// <param name="ob"></param>
        /// <param name="_args"></param>
        private void scanner_OnParkingComplete(object ob, EventArgs _args)
        {
            // Parking ends on both outcomes, so Parking is cleared before the result is logged.
            State &= ~SPCState.Parking;
            EVParkingCompleteArgs args = _args as EVParkingCompleteArgs;
            if (args.bOk)
            {
                LogInfo("Parking operation  successfull");
            }
            else
            {
                LogInfo("Parking operation  failed");
            }
        }

        private void m_scan_OnZeroMarkFound(object ob, EventArgs _args)
        {
            EVZeroMarkFoundArgs args = _args as EVZeroMarkFoundArgs;
            // A cancelled search only logs; position and found state stay unchanged.
            if (args.Cancelled)
            {
                LogInfo("Azimuth index search interrupted by user");
                return;
            }
            // Values above -500 count as a found mark; -500 or lower means not found, and
            // m_zero_idx keeps its previous value.
            if (args.Idx > -500)
            {
                HWEnv.WriteLine("Index mark found; Idx:" + args.Idx.ToString("F0"));
                LogInfo("Azimuth index mark located");
                scanner.ZeroMarkFound = true;
                m_zero_idx = args.Idx;
            }
            else
            {
                LogInfo("Azimuth index mark not found");
            }

        }

        private void m_scan_OnPanMoved(object ob, EventArgs _args)
        {
            EVPanMovedArgs args = _args as EVPanMovedArgs;
            // Records the new azimuth and marks the move command started in SetPanPosition as
            // finished.
            PanPos = args.Pos;
            LogInfo(string.Format("Azimuth moved to: {0:F0}", PanPos));
            ThreadEnded();
        }

        protected override void m_scan_OnHWInited(object ob, EventArgs _args)
        {
            // Runs under the same lock as the background loop; InitializeRequested is cleared
            // first so a failed init is retried on the next loop pass.
            lock (this)
            {
                State &= ~SPCState.InitializeRequested;
                EVHWInitedArgs args = _args as EVHWInitedArgs;
                if (args.bOk)
                {
                    // On success prefs, calculator and camera status are set up before Initialized
                    // is raised.
                    InitParamsFromPreferences();
                    CreateCalculator();
                    State |= SPCState.Initialized;
                    UpdateCamera();
                    LogInfo("Initialize success");
                }
                else
                {
                    State &= ~SPCState.Initialized;
                    LogInfo("Initialize failed");
                }
                ThreadEnded();
            }
        }


        public void InitParamsFromPreferences()
        {
            lock (this)
            {
                // Runs once: constants with a positive scanner ID stop any repeat, so prefs are
                // not reloaded on later inits.
                if (MScannerConstants.scannerID > 0)
                    return;
                MScannerConstants = new ScannerConstants()
                {
                    scannerID = GetScannerID(),
                    ScannerConfigs = GetScannerConfigs(),
                    DefaultScannerConfig = GetScannerDefaultConfig(),
                    ParkingPositionSpecified = ParkingPositionSpecified(),
                    CameraSupported = true
                };

                UpdateBaseParametersFromPreferences();
            }
        }

        private void UpdateBaseParametersFromPreferences()
        {
            // Loads the preference XML and builds params from it using the scanner constants,
            // replacing the params object any client set before.
            MPrefWrapper = PreferencesWrapper.CreatePreferenceWrapper(logX, out m_PrefXml);
            MSurphaserParams = MPrefWrapper.ParamsFromPreferences(MScannerConstants);
            MSurphaserParams.XmlPrefs = m_PrefXml;
            // A preference set without a configuration gets the scanner's default, with densities
            // set by the calculator.
            if (string.IsNullOrEmpty(MSurphaserParams.ScanParams.ConfigurationName))
            {
                MSurphaserParams.ScanParams.ConfigurationName = MScannerConstants.DefaultScannerConfig;
                CreateCalculator();
                MSurphaserParams.ScanParams = m_Calc.SetConfiguration(MSurphaserParams.ScanParams, MSurphaserParams.ScanParams.ConfigurationName);
            }
        }
        #endregion

        #region Calculations

        /// <summary>
        /// Creates the calculator on first use; stays null while the scanner is missing or not
        /// spherical.
        /// </summary>
        public IScannerCalculator GetCalculator()
        {
            if (m_Calc == null)
            {
                CreateCalculator();
            }
            return m_Calc;
        }

        public void CreateCalculator()
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return;
            // The calculator is created once and kept for the model's lifetime.
            if (m_Calc != null)
                return;
            m_Calc = (scn as IScannerSpherical).GetCalculator(null);
        }

        #endregion

        #region Services

        /// <summary>
        /// Get information on availability of dedicated parking position for Spherical Azimuth (Pan)
        /// </summary>
        public bool ParkingPositionSpecified()
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return false;
            return (scn as IScannerSpherical).ParkingPositionSpecified();
        }

        /// <summary>
        /// Parking needs a dedicated position; when there is one the drive error and busy flags are
        /// cleared, Parking is set, and the parking event clears it later.
        /// </summary>
        public void Park()
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return;

            if (!(scn as IScannerSpherical).ParkingPositionSpecified())
            {
                LogInfo("No Parking Position Specified for the scanner");
                return;
            }

            State |= SPCState.Parking;
            State &= ~SPCState.DriveError;
            State &= ~SPCState.DriveBusy;
            Progress = 0;
            (scn as IScannerSpherical).ParkAzimuth();
        }

        public virtual void PowerDown()
        {

        }

        public void SetPanPosition(double ang)
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return;
            // ThreadStarted pairs with ThreadEnded in m_scan_OnPanMoved.
            ThreadStarted();
            (scn as IScannerSpherical).MoveToPosition(ang);
        }

        public void FindZero()
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return;
            // ThreadStarted is paired with a ThreadEnded that the zero-mark handler does not call
            // here.
            ThreadStarted();
            (scn as IScannerSpherical).LocateZeroMark(false);
        }

        public void FindZeroSync()
        {
            IScanner scn = scanner as IScanner;
            if (scn == null)
                return;
            (scn as IScannerSpherical).LocateZeroMarkSync(false);
        }

        /// <summary>
        /// Rebases the known index mark onto the new zero and wraps it into 0..360, e.g. index 30
        /// at position 50 gives -20, stored as 340.
        /// </summary>
        public void SetZero()
        {
            double pos = scanner.Position();
            if (b_found_zero && m_zero_idx >= 0)
            {
                m_zero_idx -= pos;
                m_zero_idx -= Math.Floor(m_zero_idx / 360.0) * 360;
            }
            // The scanner's current position becomes azimuth 0, so PanPos is reset to match.
            scanner.SetZeroPosition();
            PanPos = 0;
        }

        /// <summary>
        /// The image is always null here; only the converter string from the last preview is
        /// returned.
        /// </summary>
        public byte[] GetPreview(out string s)
        {
            s = converterString;
            return null;
        }

        public string GetPreviewContext()
        {
            return converterString;
        }

        public string GetPreviewAsString()
        {
            return string.Empty;
        }

        #endregion

        #region Scan Notifications

        // Scanning Scan Notification Handlers

        private void m_scan_OnScanProgress(object ob, EventArgs args)
        {
            // Scan progress is capped at 100, while processing progress below is stored as
            // reported.
            int _progress = ((EVScanProgressArgs)args).Done;
            if (_progress > 100)
                _progress = 100;
            Progress = _progress;
        }

        private void m_scan_OnProcProgress(object ob, EventArgs args)
        {
            Progress = ((EVProcProgressArgs)args).Done;
        }

        /// <summary>
        /// A stopped scan leaves preview mode, clears the active, paused and processing error
        /// flags, optionally lowers the mirror, and ends the scan's command.
        /// </summary>
        protected override void m_scan_OnScanInterrupted(object ob, EventArgs args)
        {
            LogInfo("Scan Stopped");
            in_preview = false;
            State &= ~(SPCState.ScanPaused);
            State &= ~SPCState.ScanActive;
            State &= ~(SPCState.UnableToRegister | SPCState.AmpAlgProcError |
                      SPCState.RangeAlgProcError | SPCState.ProcessingError);
            if (MSurphaserParams.SecondaryOptions.MirrorDown)
                scanner.MirrorDown();

            ThreadEnded();
        }

        protected override void m_scan_OnScanFinished(object ob, EventArgs args)
        {
            LogInfo("Scan completed");
            // Reports the preview file or the main file depending on which kind of scan was
            // running.
            LogInfo("Scan is saved in file " + (in_preview ? previewScanFileName : scanFileName));
            if (MSurphaserParams.SecondaryOptions.MirrorDown)
                scanner.MirrorDown();
            // ScanComplete stays set until NewScan or the next scan start clears it.
            State |= SPCState.ScanComplete;
            State &= ~SPCState.ScanActive;
            State &= ~(SPCState.UnableToRegister | SPCState.AmpAlgProcError |
                      SPCState.RangeAlgProcError | SPCState.ProcessingError);
            ThreadEnded();
        }
        #endregion

        #region Scan Image update and View

        /// <summary>
        /// Image events only record tick values that clients poll to decide when to fetch image
        /// data.
        /// </summary>
        private void Scan_OnImageUpdate()
        {
            updateImageChangedTick();
        }

        private void Scan_OnImageStatusChange()
        {
            updateImageStartedTick();
        }
        #endregion


        #region Bitmap Data Access and Misc Functions

        public bool GetImageSize(out int NX, out int NY, out int idxF, out int idxB)
        {
            return ScannerSpherical.GetImageSize(out NX, out NY, out idxF, out idxB);
        }

        public string GetImageScanRect()
        {
            return ScannerSpherical.GetImageScanRect();
        }

        public bool GetImageCurrentIdx(out int ptrF, out int ptrB)
        {
            ptrF = ptrB = 0;
            return ScannerSpherical.GetImageCurrentIdx(ref ptrF, ref ptrB);
        }

        public short[] GetScanLine(int ptr)
        {
            return ScannerSpherical.GetScanLine(ptr);
        }

        public void GetImageCurrentNLines(out int nlines, out bool closed)
        {
            ScannerSpherical.GetImageCurrentNLines(out nlines, out closed);
        }

        public void GetRawScanLine(int idx, out double xpix, out short[] buf)
        {
            ScannerSpherical.GetRawScanLine(idx, out xpix, out buf);
        }

        /// <summary>
        /// Reads lines idx1 up to idx2, excluding idx2, and compresses each; lines with no buffer
        /// are skipped, so both arrays stay aligned but may be shorter than idx2-idx1.
        /// </summary>
        public void GetNCompressedRawScanLines(int idx1, int idx2, out double[] xpix, out byte[][] buf)
        {
            xpix = null;
            buf = null;
            List<double> lxpix = new List<double>();
            List<byte[]> lbuf = new List<byte[]>();
            for (int i = idx1; i < idx2; i++)
            {
                double _xpix;
                short[] _buf;
                ScannerSpherical.GetRawScanLine(i, out _xpix, out _buf);
                if (_buf != null)
                {
                    lxpix.Add(_xpix);
                    byte[] cbuf = CompressAmpBuf.Compress(_buf);
                    lbuf.Add(cbuf);
                }
            }
            xpix = lxpix.ToArray();
            buf = lbuf.ToArray();
        }

        public void GetCompressedRawScanLine(int idx, out double xpix, out byte[] buf)
        {
            short[] _buf;
            ScannerSpherical.GetRawScanLine(idx, out xpix, out _buf);
            buf = CompressAmpBuf.Compress(_buf);
        }
        #endregion

        void ProcessC3D_OnProcPreviewEnd(object ob, EventArgs args)
        {
            // Runs from both notifiers; the lock keeps the converter, params and preview cleanup
            // consistent, and ScanActive is cleared in both branches.
            lock (this)
            {
                var arg = (norlania.lib.math.scan.EVProcPreviewEndArgs)args;
                State &= ~SPCState.ScanActive;
                // An event with an image carries the pixel-to-angle converter, which is saved to
                // params and published by updating the params tick.
                if (arg.Image != null)
                {
                    m_iregCvt = arg.Converter;
                    converterString = m_iregCvt.ScanRectData.SaveToString();
                    MSurphaserParams.ConverterString = converterString;
                    updateParamsTick();

                }
                else
                {
                    // An event without an image ends preview processing; with DeletePreview set
                    // the preview file is removed and a failure is only logged.
                    if (in_preview)
                    {
                        in_preview = false;
                        string pname = getScanNamePath(previewScanFileName);
                        if (MSurphaserParams.SecondaryOptions.DeletePreview)
                            try
                            {
                                File.Delete(pname);
                                LogInfo("Preview deleted " + pname);
                            }
                            catch (Exception e)
                            {
                                LogInfo(string.Format("Failed deleting Preview {0} : {1}", pname, e.Message));
                            }

                    }
                    ThreadEnded();
                }

            } // lock
        }

        #region Camera

        public override void m_cameraStatusChanged(object _obj, EVCameraStatusArgs _arg)
        {
            // HW_ERROR is the only status that sets the hardware setup flag, so every other status
            // clears it; unknown statuses change nothing else.
            State &= ~SPCState.CameraHardwareSetupError;
            switch (_arg.Status)
            {
                case EVCameraStatusArgs.statusType.OK:
                    State |= SPCState.CameraPowerOn;
                    break;
                case EVCameraStatusArgs.statusType.PowerOff:
                    State &= ~SPCState.CameraPowerOn;
                    break;
                case EVCameraStatusArgs.statusType.FW_ERROR:
                    State |= SPCState.CameraSetupError;
                    break;
                case EVCameraStatusArgs.statusType.FW_OK:
                    State &= ~SPCState.CameraSetupError;
                    break;
                case EVCameraStatusArgs.statusType.HW_ERROR:
                    State &= ~(SPCState.CameraSetupError | SPCState.CameraPowerOn);
                    State |= SPCState.CameraHardwareSetupError;
                    break;
            }

        }

        #endregion

        #region Background Checking Thread

        /// <summary>
        /// Check if media status is changed
        /// Before initial connection proper folder structure is created
        /// </summary>
        public void ChekMediaStateChange()
        {
            // Locks the model so media transitions do not overlap the background loop's init step
            // or a NewScan call.
            lock (this)
            {
                bool mediaPresent = media.IsMediaPresent();
                if (mediaPresent)
                {
                    ProcessMediaConnected();
                }
                else
                {
                    ProcessMediaDisconnected();
                }
            }
        }

        /// <summary>
        /// On the first poll without media a running scan is stopped, NoStorage is set and logs are
        /// closed; later polls do nothing until media returns.
        /// </summary>
        private void ProcessMediaDisconnected()
        {
            if (!ErrorDisconnectedNotified)
            {
                try
                {
                    media.SetMediaConnectionState(false);
                    LogInfo("Media Disconnected");
                    if ((State & SPCState.ScanActive) != 0)
                        Stop();
                    State |= SPCState.NoStorage;
                    DoCloseLogFiles(0);
                    ErrorDisconnectedNotified = true;
                    ConnectedNotified = false;
                }
                catch (Exception e)
                {
                    logInf.WriteLine("Error Deactivating media {0}", e.Message);
                }
            }
        }

        private void ProcessMediaConnected()
        {
            // Write-protected media is never activated; NotifyWriteProtected runs on every poll
            // but logs once.
            if (media.IsMediaWriteProtected())
            {
                NotifyWriteProtected();
                return;
            }
            if (!ConnectedNotified)
            {
                try
                {
                    // Activation runs once per insertion: check the disk, mark it connected, clear
                    // storage flags, flush the logs, then log the media path.
                    media.CheckDisk();
                    media.SetMediaConnectionState(true);
                    State &= ~(SPCState.NoStorage | SPCState.WriteProtected);
                    ErrorDisconnectedNotified = false;
                    ConnectedNotified = true;
                    logX.Flush();
                    logInf.Flush();
                    logError.Flush();
                    LogInfo("Media detected: " + media.GetC3DPath());
                    string sConInfo = media.GetConnectionInfoString();
                    if (!string.IsNullOrEmpty(sConInfo))
                        LogInfo(sConInfo);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error activating media {0}", e.Message);
                    logInf.WriteLine("Error activating media {0}", e.Message);
                }
            }
        }

        private void NotifyWriteProtected()
        {
            State |= SPCState.WriteProtected;
            State &= ~SPCState.NoStorage;
            media.SetMediaConnectionState(false);
            if (!ErrorDisconnectedNotified)
                LogInfo("Media is Write Protected!");
            ErrorDisconnectedNotified = true;
        }

        protected void FlushMedia()
        {
            try
            {
                LogInfo("Saving Data...");
                DoCloseLogFiles(0);
            }
            catch { }
        }

        /// <summary>
        /// Closes each log whose delay has passed, but only while media is ready, and flushes the
        /// volume once after all three are closed.
        /// </summary>
        protected void DoCloseLogFiles(int LogClosedelay)
        {
            // Nothing to do when all logs are closed and the volume was already flushed.
            if (!logErrorWrapper.IsLogOpen() &&
                 !logXWrapper.IsLogOpen() &&
                  !logInfWrapper.IsLogOpen() && RemovableFlushed)
            {
                return;
            }
            bool closeInf = logInfWrapper.TimeToClose(LogClosedelay);
            bool closeX = logXWrapper.TimeToClose(LogClosedelay);
            bool closeError = logErrorWrapper.TimeToClose(LogClosedelay);
            // Any open log means new data, so the volume must be flushed again after the next
            // close.
            if (logErrorWrapper.IsLogOpen() ||
                 logXWrapper.IsLogOpen() ||
                  logInfWrapper.IsLogOpen())
                RemovableFlushed = false;
            if (media != null && media.IsMediaReady())
            {
                if (closeInf)
                    logInfWrapper.CloseLogFile();
                if (closeX)
                    logXWrapper.CloseLogFile();
                if (closeError)
                    logErrorWrapper.CloseLogFile();
                if (!logErrorWrapper.IsLogOpen() &&
                     !logXWrapper.IsLogOpen() &&
                      !logInfWrapper.IsLogOpen() && !RemovableFlushed)
                {
                    RemovableFlushed = true;
                    media.FlushVolume();
                }
            }
        }

        private void FlushAndCloseLogs(int LogClosedelay)
        {
            logX.Flush();
            logInf.Flush();
            logError.Flush();
            DoCloseLogFiles(LogClosedelay);
        }

        /// <summary>
        /// Runs once per second until ShutDownRequested: on removable media it closes idle logs
        /// when no scan is active and checks media, then either starts hardware init or retries the
        /// connection.
        /// </summary>
        protected virtual void backgroundCommandLoop()
        {
            do
            {
                try
                {
                    if (media.IsMediaRemovable())
                    {
                        bool closeInf = logInfWrapper.TimeToClose(3000);
                        bool closeX = logXWrapper.TimeToClose(3000);
                        bool closeError = logErrorWrapper.TimeToClose(3000);
                        // Logs are closed only when all three have waited 3000 and no scan is
                        // writing.
                        if (closeInf && closeX && closeError && (!State.HasFlag(SPCState.ScanActive)))
                        {
                            FlushAndCloseLogs(3000);
                        }

                        ChekMediaStateChange();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception in bgLoop {0}", e.Message);
                }
                if (State.HasFlag(SPCState.ScannerConnected))
                {
                    lock (this)
                    {
                        // Starts init only when none is pending, the RPR is not known to be
                        // missing, and the scanner is not initialized; a failed start clears the
                        // request so the next pass retries.
                        if (!State.HasFlag(SPCState.InitializeRequested) && !State.HasFlag(SPCState.RPRMissing) && !State.HasFlag(SPCState.Initialized))
                        {
                            State |= SPCState.InitializeRequested;
                            bool _OK = InitHardware();
                            if (!_OK)
                                State &= ~SPCState.InitializeRequested;
                        }
                    }
                }
                else if (AutoConnect)
                    TryToConnectScanner(0);
                else if (AutoConnectID != 0)
                    TryToConnectScanner(AutoConnectID);
                Thread.Sleep(1000);
            } while (!ShutDownRequested);
            HWEnv.WriteLine("Shutdown requested ");
        }

        protected virtual void StartBackgroundWatchLoop()
        {
            // Background thread, so it does not keep the process alive on exit.
            updateThread = new Thread(backgroundCommandLoop);
            updateThread.Name = "SPCModel";
            updateThread.IsBackground = true;
            // no scanner connected, but we are in emulation mode with Specified id, so it is S11 emulation request
            // force scanner S11 to be connected
            if (EmulationMode && AutoConnect && AutoConnectID > 0)
            {
                // Set before the thread starts so the first loop pass already treats the scanner
                // as connected.
                State |= SPCState.ScannerConnected;
            }
            updateThread.Start();
        }
        #endregion

        #region SNAPSHOTS


        /// <summary>
        /// Snapshot calls do nothing, or return 0 or null, when the scanner is not spherical;
        /// images are written to the scan folder.
        /// </summary>
        public void ManualShot()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return;
            scn.ManualShot(GetScanDirectory(), MSurphaserParams.CameraOptions);
        }

        public void MakeSeriesOfShots()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return;
            scn.MakeSeriesOfShots(GetScanDirectory(), MSurphaserParams.CameraOptions);
        }

        public int GetPhotosNumber()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return 0;
            return scn.GetPhotosNumber();
        }

        public byte[] GetPhoto(int idx)
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return null;
            return scn.GetPhoto(idx);
        }
        #endregion

        #region Cosmos Tilt Implementation
        public override void EraseTiltData()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return;
            scn.EraseTiltData();
        }

        /// <summary>
        /// Returns -1 without a spherical scanner or tilt data; otherwise the RMS of values 1, 2, 4
        /// and 5 is divided by 130 and 3600, e.g. 130, 130, 0, 0 gives RMS 130 and a result of
        /// 1/3600.
        /// </summary>
        public override double GetTiltValue()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return -1;
            double[] rc = scn.GetTiltData();
            if (rc == null)
                return -1;
            // convert nStr to arcsec
            double nStr = Math.Sqrt((rc[1] * rc[1] + rc[2] * rc[2] + rc[4] * rc[4] + rc[5] * rc[5]) / 2.0);
            return nStr / 130.0 / 3600;
        }

        #endregion

        #region Camera Special Logging

        /// <summary>
        /// Sets storage flags from the current media state each call, with none of the one-shot
        /// flags that ProcessMediaConnected uses.
        /// </summary>
        public void CheckMediaState()
        {

            bool mediaReady = media.IsMediaReady();
            if (media.IsMediaPresent())
            {
                bool writeProtected = media.IsMediaWriteProtected();
                if (!writeProtected)
                {
                    media.CheckDisk();
                    media.SetMediaConnectionState(true);
                    State &= ~(SPCState.NoStorage | SPCState.WriteProtected);
                }
                else
                {
                    media.SetMediaConnectionState(false);
                    State |= SPCState.WriteProtected;
                }
            }
            else
            {
                State |= SPCState.NoStorage;
            }
        }


        /// <summary>
        /// Reads camera status from the scanner and maps it into State flags; without a spherical
        /// scanner the status is Unavailable.
        /// </summary>
        public CameraStatus UpdateCamera()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
            {
                UpdateModelCameraStatus(CameraStatus.Unavailable);
                return CameraStatus.Unavailable;
            }
            CameraStatus rc = scn.GetAndUpdateCameraStatus();
            UpdateModelCameraStatus(rc);
            return rc;
        }

        public bool CameraAvailable()
        {
            SPHScanner scn = scanner as SPHScanner;
            if (scn == null)
                return false;
            return scn.CameraAvailable();
        }

        /// <summary>
        /// Maps camera status onto two flags: Unavailable clears both, NoModule sets only
        /// CameraNoModule, comm and module errors set only CameraCBoardError, and other statuses
        /// leave both as they are.
        /// </summary>
        protected void UpdateModelCameraStatus(CameraStatus _st)
        {
            switch (_st)
            {
                case CameraStatus.Unavailable:
                    State &= ~SPCState.CameraCBoardError;
                    State &= ~SPCState.CameraNoModule;
                    break;
                case CameraStatus.NoModule:
                    State &= ~SPCState.CameraCBoardError;
                    State |= SPCState.CameraNoModule;
                    break;
                case CameraStatus.CommError:
                case CameraStatus.ModuleError:
                    State |= SPCState.CameraCBoardError;
                    State &= ~SPCState.CameraNoModule;
                    break;
                default:
                    // camera OK
                    break;
            }
        }

        /// <summary>
        /// Reads the status without touching State, unlike UpdateCamera.
        /// </summary>
        public CameraStatus GetCameraStatus()
        {
            var scn = scanner as SPHScanner;
            if (scn == null)
            {
                return CameraStatus.Unavailable;
            }
            return scn.GetCameraStatus();
        }

        

        #endregion

        #region Hidden features

        public void ShutDown()
        {
            LogInfo("Service Shutdown");
            try
            {
                // Do not execute any operations
                State = SPCState.DoNotDisturb;
                Thread shutDown = new Thread(_ShutDown);
                shutDown.Name = "ThreadShutDown";
                shutDown.Start();
            }
            catch { }
        }

        /// <summary>
        /// Flushes logs to media, then always waits and sets the exit flags in finally, so shutdown
        /// continues even if the flush throws.
        /// </summary>
        private void _ShutDown()
        {
            try
            {
                FlushMedia(); Thread.Sleep(200);
            }
            finally
            {
                HWEnv.WriteLine("Shutdown requested {0}", new StackTrace());
                Thread.Sleep(2000);
                ShutDownRequested = true;
                SurphaserServerHelper.ExitFlag = true;
            }
        }

        /// <summary>
        /// Writes a client message into the chosen log with its client ID; other LogType values
        /// write nothing.
        /// </summary>
        public void WriteToLog(string clientID, string _msg, LogType _log)
        {
            switch (_log)
            {
                case LogType.EventLog:
                    logInf.WriteLine("Message From {0}: {1}", clientID, _msg);
                    break;
                case LogType.DataLog:
                    logX.WriteLine("Message From {0}: {1}", clientID, _msg);
                    break;
                case LogType.Error:
                    logError.WriteLine("Message From {0}: {1}", clientID, _msg);
                    break;
            }
        }
        #endregion
    }
}
