using System;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using BsStructScanApi;
using BsScanApi;
using BsEvScanApi;
using IBsScanApi;
using norlania.surphpc.ispc;
using melvania.sc.HWCore;
using melvania.lib.HWEnv;
using melvania.sc.SurphBridge;


namespace norlania.surphpc.model
{
    /// <summary>
    /// Abstract model layer for Surphaser hardware.
    /// Facilitates operation for both a remote Surphaser and one embedded in a SPC.
    /// </summary>
    public abstract class SurphaserModelBase
    {
        /// <summary>
        /// protected constructor creates the surphaser model.
        /// </summary>
        protected SurphaserModelBase()
        {
        }

        [PublicAPI]
        public static bool EmulationMode => HWDebugging.EmulationMode;

        [PublicAPI]
        public string EmulationC3DFile => HWDebugging.EmulationC3DFile;

        public IGetLogData logInfWrapper;

        public IGetLogData logXWrapper;

        public IGetLogData logErrorWrapper;

        [UsedImplicitly]
        public TextWriter logInf = TextWriter.Null;

        [UsedImplicitly]
        public TextWriter logX = TextWriter.Null;

        [UsedImplicitly]
        public TextWriter logError = TextWriter.Null;

        // local reference to current scanner ID
        protected int m_id = -1;

        public abstract bool InitHardware();

        protected abstract void m_scan_OnScanFinished(object ob, EventArgs args);

        protected abstract void m_scan_OnScanInterrupted(object ob, EventArgs args);

        protected abstract void m_scan_OnHWInited(object ob, EventArgs _args);

        public abstract void m_cameraStatusChanged(object _obj, BsEvScanApi.EVCameraStatusArgs _arg);

        public bool ActivateUSBNotifier = true;

        public bool Embedded;

        public string SPCDrive;

        protected void LogError(string str)
        {
            if (logX != null)
            {
                logX.WriteLine(str);
            }
        }

        protected void LogInfo(string str)
        {
            if (logInf != null)
            {
                logInf.WriteLine(str);
            }
        }

        /// <summary>
        /// Returns the current state of the surphaser model, indicating if the scan is running or the scanner connected.
        /// </summary>
        public SPCState GetState()
        {
            return State;
        }

        protected string sessionID = string.Empty;

        public virtual bool TryToConnectScanner(int _selectId)
        {
            if (HWDebugging.EmulationMode)
            {
                BsStructScanApi.SDKEmulation.EmulationScannerID = _selectId;
            }

            // The lock covers the connected check and the connect attempt, so two callers cannot
            // both open the scanner. A caller that is already connected gets true without any new
            // session ID.
            lock (this)
            {
                // if we are already connected we just act as if we are successful
                if (State.HasFlag(SPCState.Connected))
                {
                    return true;
                }


                try
                {
                    // This is stored before the attempt, so in emulation GetScannerID and
                    // VerifyConnection report this ID even when connecting fails.
                    AutoConnectID = _selectId;
                    if (_TryToConnectScannerID(_selectId))
                    {
                        sessionID = DateTime.Now.ToString();

                        State |= State & SPCState.Connected;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the connect path is logged and turned into false, so
                    // callers only ever see a bool.
                    LogError(string.Format("Error in TryToConnectScanner {0}", e));
                    return false;
                }

                return false;
            }
        }

        private ISurphaserVersionReporter ms_VersionReporter = new SurphaserVersionReporter();

        public ISurphaserVersionReporter VersionReporter
        {
            get { return ms_VersionReporter; }
        }

        /// <summary>
        /// Returns the ID of the connected scanner.
        /// </summary>
        /// <returns>The ID of the connected scanner, -1 if not connected.</returns>
        protected virtual int VerifyConnection()
        {
            // in emulation mode, act as if we are connected
            if (HWDebugging.EmulationMode)
            {
                // In emulation a positive selected ID wins over the configured emulation ID. Zero
                // or negative values from both give -1.
                if (AutoConnectID > 0)
                    return AutoConnectID;
                if (HWDebugging.EmulationScannerID > 0)
                    return HWDebugging.EmulationScannerID;
                return -1;
            }

            // When not connected, -1 is returned without touching the hardware.
            if ((State & SPCState.Connected) == 0)
                return -1;
            int sID = GetScannerID();
            if (sID == -1)
            {
                LogInfo("Cannot read Scanner ID");
                // This flag stays set until ThreadStarted clears it at the next init or scan
                // start.
                State |= SPCState.DisconnectedNoSignON;
                return -1;
            }
            return sID;
        }

        /// <summary>
        /// Returns the information about the current workspace folder.
        /// </summary>
        /// <returns>A string containing the main folder path for the current work space.</returns>
        public virtual string GetWorkFolder()
        {
            lock (this)
            {
                try
                {
                    // A missing media object or any failure gives an empty string instead of an
                    // exception.
                    return media.GetWorkFolder();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the current working folder for C3D files.
        /// </summary>
        /// <returns>A string containing the path for the current work space.</returns>
        public string GetC3DFolder()
        {
            lock (this)
            {
                try
                {
                    return media.GetC3DPath();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Stops the scanner immediately. All output is destroyed. No C3D file will be written.
        /// </summary>
        public void Stop()
        {
            // this does stop only the data acquisition phase
            // we do not want to stop the state if the hardware process is still running
            // we want 'scan_OnFinished' to inform us about the end
            if ((State & SPCState.Active) != 0)
            {
                // The flag is set before the thread starts, so it is visible at once and stays set
                // until _stop has finished StopCurrentScan.
                State |= SPCState.FormalStopActive;
                // StopCurrentScan runs on its own thread so Stop returns without waiting for the
                // hardware. Each call replaces m_thread.
                m_thread = new Thread(_stop) { Name = "ThreadStopScan" };
                m_thread.Start(new object());
            }
        }

        private void _stop(object _obj)
        {
            scanner.StopCurrentScan();
            // Only emulation clears Active here. With real hardware, Active is left for the finish
            // notification.
            if (EmulationMode)
                State &= ~SPCState.Active;
            // This is cleared last, so FormalStopActive marks the whole time StopCurrentScan is
            // running.
            State &= ~SPCState.FormalStopActive;
        }

        public bool GetFanStatus()
        {
            if (scanner == null)
                return false;
            IHardwareComponentState fan1 = scanner.GetMotorFan();
            IHardwareComponentState fan2 = scanner.GetOpticalFan();
            // The fans count as on if either reports on. A fan that returns null counts as off.
            if (fan1 != null && fan1.State)
                return true;
            if (fan2 != null && fan2.State)
                return true;
            return false;
        }

        public void SetFanStatus(bool val)
        {
            if (scanner == null)
                return;
            IHardwareComponentState fan1 = scanner.GetMotorFan();
            IHardwareComponentState fan2 = scanner.GetOpticalFan();
            // Each fan that exists gets the same value. A missing fan is skipped silently.
            if (fan1 != null)
                fan1.State = val;
            if (fan2 != null)
                fan2.State = val;
        }

        public IScannerBase scanner;
        
        protected int TiltMode;

        private bool m_AutoConnect = true;

        private norlania.surphpc.ispc.SPCState mSpcState;
        protected SPCState State
        {
            get { return mSpcState; }
            set { mSpcState = value; }
        }

        public bool AutoConnect
        {
            get
            {
                // An embedded scanner always auto-connects, whatever value was assigned.
                if (Embedded)
                    return true;
                return m_AutoConnect;
            }
            set { m_AutoConnect = value; }
        }
        protected Thread m_thread = null;

        protected int AutoConnectID;

        // a locking function to check for connection status
        protected virtual bool _TryToConnectScannerID(int _SelectID)
        {
            // The lock is re-entrant, so the call from TryToConnectScanner, which already holds
            // this lock, does not deadlock.
            lock (this)
            {
                if (HWDebugging.EmulationMode)
                {
                    // In emulation no device is opened and any ID is accepted.
                    LogInfo(string.Format("Connected to Scanner ID: {0}", _SelectID));
                    State |= SPCState.Connected;
                    return true;
                }

                // if we are already connected to a scanner return direkt with success
                if (State.HasFlag(SPCState.Connected))
                    return true;

                // The device must be opened before its ID can be read.
                bool ret = USBDevice.OpenScanner(_SelectID);

                if (!ret)
                    return false; //no scanner found

                int id = GetScannerID();

                if (id == -1)
                    return false; //could not get scanner ID

                // A selected ID of 0 accepts whatever scanner answers. Any other value must match
                // exactly, or the scanner stays unconnected.
                if (_SelectID != 0 && id != _SelectID)
                {
                    LogInfo(string.Format("Observing Scanner ID: {0}, waiting for {1} before connecting", id, _SelectID));
                    return false; //scanner does not belong to our PC..
                }

                LogInfo(string.Format("Connected to Scanner ID: {0}", id));
                State |= SPCState.Connected;
                return true;
            }
        }

        /// <summary>
        /// Returns the ID of the current scanner.
        /// </summary>
        /// <returns>The ID of the current scanner, -1 on failure.</returns>
        public int GetScannerID()
        {
            // in emulation mode, act as if we are connected
            if (HWDebugging.EmulationMode)
            {
                if (AutoConnectID > 0)
                    return AutoConnectID;
                if (HWDebugging.EmulationScannerID > 0)
                    return HWDebugging.EmulationScannerID;
                return -1;
            }

            // otherwise call the underlying scanner interface
            int sid;

            try
            {
                // Any exception from the scanner interface becomes -1, the same result as an
                // unreadable ID.
                sid = ScannerBase.TryToGetId();
            }
            catch (Exception e)
            {
                LogInfo($"Cannot read Scanner ID {e}");
                return -1;
            }

            return sid;
        }

        protected void ThreadStarted()
        {
            // Starting a thread clears both the ended flag and the earlier sign-on failure.
            State |= SPCState.ScanThreadStarted;
            State &= ~SPCState.DisconnectedNoSignON;
            State &= ~SPCState.ScanThreadEnded;
        }

        protected void ThreadEnded()
        {
            State &= ~SPCState.ScanThreadStarted;
        }

        protected void m_scan_OnHWInit(object ob, EVHWInitArgs args)
        {
            LogInfo("Initializing");
            ThreadStarted();
        }

        /// <summary>
        /// Event triggered when a transition change occours from Connected to Disconnected. and vice versa.
        /// </summary>
        /// <param name="ob">The event notification object.</param>
        /// <param name="_args">The event argument.</param>
        protected void m_scan_OnStateChanged(object ob, EventArgs _args)
        {
            // Any other EventArgs type throws an InvalidCastException here.
            EVInstrumentConnectedArgs args = (EVInstrumentConnectedArgs)_args;
            if (args.bConnected)
            {
                State |= SPCState.Connected;
            }
            else
            {
                State &= ~SPCState.Connected;
            }
        }

        protected void m_scan_ScannerStateChanged(ScannerState s)
        {
            // Every scanner state other than Connected is treated as disconnected.
            bool connected = s == ScannerState.Connected;
            m_scan_OnStateChanged(null, new EVInstrumentConnectedArgs(connected));
        }

        protected void sc_OnInstrumentConnected(object ob, EVInstrumentConnectedArgs args)
        {
            if (args.bConnected)
            {
                State |= SPCState.Connected;
                LogInfo("Connected");
            }
            else
            {
                State &= ~SPCState.Connected;
                LogInfo("Disconnect");
            }
        }

        protected void m_scan_OnScanStarted(object ob, EventArgs args)
        {
            ThreadStarted();
            State |= SPCState.Active;
            LogInfo("Start scanning...");
        }

        [PublicAPI]
        public virtual string[] GetScannerConfigs()
        {
            // With no scanner this gives an empty array, never null.
            return scanner != null ? scanner.ScannerConfigs() : new string[0];
        }

        [PublicAPI]
        [NotNull]
        public virtual string GetScannerDefaultConfig()
        {
            // An empty string keeps the NotNull contract when no scanner is set.
            return scanner != null ? scanner.DefaultScannerConfig() : "";
        }

        public byte[] m_bxml;

        public byte[] m_PrefXml;

        public ISPCMedia media;
   
        public bool UseRegistryForRPR = false;

        public SPHNotificator m_SPHNotificator;

        public virtual bool SetRpr(byte[] _bxml)
        {
            // test if we are connected to the scanner
            m_bxml = _bxml;
            // The settings are stored even when this returns false, so a later InitHardware uses
            // them.
            if (!State.HasFlag(SPCState.Connected))
            {
                return false;
            }

            lock (this)
            {
                // InitHWStarted blocks a second init while one is running. Clearing it on failure
                // allows a retry. The call returns true either way.
                if (!State.HasFlag(SPCState.InitHWStarted))
                {
                    // Both RPR refresh flags are reset before a new init, so old results are not
                    // read as belonging to this one.
                    State &= ~SPCState.RPRRefreshPending;
                    State &= ~SPCState.RPRRefreshJobDone;
                    State |= SPCState.InitHWStarted;
                    bool ret = InitHardware();
                    if (!ret)
                        State &= ~SPCState.InitHWStarted;
                }
                // call is successful
            }
            return true;
        }

        public byte[] GetPreferences()
        {
            return m_PrefXml;
        }

        public void SetPreferences(byte[] _pref)
        {
        }

        public virtual void EraseTiltData()
        {
        }

        public virtual double GetTiltValue()
        {
            // -1.0 is the value returned when no tilt data is available.
            return -1.0;
        }

        public void SetTiltMode(System.Int32 val)
        {
            TiltMode = val;
        }

        public Int32 GetTiltMode()
        {
            return TiltMode;
        }

        protected virtual void InitializeNotificators()
        {
            m_SPHNotificator = new SPHNotificator();

            // First, because further notifier may need the bridge to decode important information such as an RPR
            // It could be moved somewere else, but the following assignment need to be called for sure.
            SPHNotificator.m_sphNotificator = m_SPHNotificator;

            // Dispose removes each of these handlers again, except the static ScannerStateChanged
            // handler.
            m_SPHNotificator.OnInstrumentConnected += sc_OnInstrumentConnected;
            m_SPHNotificator.OnScanFinished += m_scan_OnScanFinished;
            m_SPHNotificator.OnScanInterrupted += m_scan_OnScanInterrupted;
            m_SPHNotificator.OnScanStarted += m_scan_OnScanStarted;
            m_SPHNotificator.OnHWInit += m_scan_OnHWInit;
            m_SPHNotificator.OnHWInited += m_scan_OnHWInited;
            m_SPHNotificator.OnStateChanged += m_scan_OnStateChanged;
            m_SPHNotificator.OnPhotoSeriesDone += m_cameraStatusChanged;
            ScannerNotifier.ScannerStateChanged += m_scan_ScannerStateChanged;
        }

        public virtual void Dispose()
        {
            m_SPHNotificator.OnInstrumentConnected -= sc_OnInstrumentConnected;
            m_SPHNotificator.OnScanFinished -= m_scan_OnScanFinished;
            m_SPHNotificator.OnScanInterrupted -= m_scan_OnScanInterrupted;
            m_SPHNotificator.OnScanStarted -= m_scan_OnScanStarted;
            m_SPHNotificator.OnHWInit -= m_scan_OnHWInit;
            m_SPHNotificator.OnHWInited -= m_scan_OnHWInited;
            m_SPHNotificator.OnStateChanged -= m_scan_OnStateChanged;
            m_SPHNotificator.OnPhotoSeriesDone -= m_cameraStatusChanged;
            // After this, every scanner-based member returns its default or does nothing.
            scanner = null;
        }

        public virtual void SetDetailedLog(bool detailedLog)
        {
            if (scanner != null) scanner.DetailedLog = detailedLog;
        }
    }
}
