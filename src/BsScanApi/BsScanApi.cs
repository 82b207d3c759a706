/*
 * Wraps the scanner hardware behind IScannerBase. The static SetLog overloads send one log writer
 * to LogWin, HWEnv and Env. RPR parameter content is loaded through LoadRprFromByteArray and
 * checked by CheckRpr before InitHardware hands off to InitHardwareX, which starts a thread
 * running _InitHardware. That thread, under a lock on the instance, powers the scanner off, builds
 * and initializes the scanner library and sets m_HardwareInitDone only on success. Other members
 * query axes and fans through Scan.Modules and OperationModeManager, and return false, null, -1 or
 * -500 when a module is missing or throws.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;
using melvania.lib.Gen;
using norlania.surphpc.ispc;
using IBsScanApi;
using System.Threading;
using melvania.sc.SurphBridge;
using melvania.sc.HWCore;
using melvania.sc.InitModules;
using melvania.sc.Deflection;
using melvania.sc.ScanLib;
using melvania.lib.Interfaces;
using melvania.lib.HWEnv;


namespace BsScanApi
{
    #region State Interfaces

    /// <summary>
    /// Holds the wrapped component as a plain object; each subclass casts it back to the type its
    /// constructor accepted.
    /// </summary>
    abstract class HardwareComponentState : IHardwareComponentState
    {
        protected readonly object Component;

        #region IHardwareComponentState Members
        public abstract bool State
        {
            get;
            set;
        }
        #endregion
        protected HardwareComponentState(object _obj)
        {
            Component = _obj;
        }
    }
    class FanState : HardwareComponentState
    {
        /// <summary>
        /// The constructor accepts only IFan, so the casts in State hold for every FanState built
        /// here.
        /// </summary>
        public FanState(IFan _obj)
            : base(_obj)
        {
        }

        public override bool State
        {
            get { return ((IFan)Component).State; }
            set { ((IFan)Component).State = value; }
        }
    }

    #endregion State Interfaces

    public abstract class ScannerBase : IScannerBase
    {
        public bool ScanSound
        {
            get;
            set;
        }
        protected const bool SavePrecomputedStream = false;
        /// <summary>
        /// The running scan, when there is one; while it is non-null, StopCurrentScan stops the
        /// scan through it instead of stopping each axis.
        /// </summary>
        protected ISphericalScannerRun m_ss;
        private bool m_stopMirror = true;
        protected System.Threading.Thread m_thread;
        protected bool m_inter;
        /// <summary>
        /// Set only after a successful Init and tested under lock(this) by both InitHardwareX and
        /// _InitHardware, so once init has succeeded further calls do nothing; a failed init leaves
        /// it false and a later call tries again.
        /// </summary>
        public bool m_HardwareInitDone;
        /// <summary>
        /// Starts as TextWriter.Null, so anything logged before SetLog is discarded.
        /// </summary>
        protected static TextWriter m_tw = TextWriter.Null;

        #region Static Methods
        /// <summary>
        /// Wraps the file writer in TextWriter.Synchronized so the init thread and callers can log
        /// at once, then hands the same writer to LogWin, HWEnv and Env.
        /// </summary>
        public static void SetLog(string fn)
        {
            m_tw = TextWriter.Synchronized(
                new StreamWriter(new norlania.lib.log.EncryptedStream(fn, true)));
            LogWin.Default = new LogWin(m_tw);

            HWEnv.SetStream(m_tw);
            Env.SetStream(m_tw);
        }
        /// <summary>
        /// Uses the caller's writers as given, without synchronizing them; the second writer goes
        /// only to LogWin.
        /// </summary>
        public static void SetLog(TextWriter tw, TextWriter twex)
        {
            m_tw = tw;
            LogWin.Default = new LogWin(tw, twex);

            HWEnv.SetStream(tw);
            Env.SetStream(tw);
        }
        /// <summary>
        /// Only DEVICE_ON counts as on; nothing is sent when no notificator is registered.
        /// </summary>
        protected static void m_scanner_ScannerStateChanged(ScannerState s)
        {
            bool dev_is_on = (s == ScannerState.DEVICE_ON);
            if (SPHNotificator.m_sphNotificator != null)
            {
                SPHNotificator.m_sphNotificator.NotifyStateChanged(dev_is_on);
            }
        }
        /// <summary>
        /// If reading the device state throws, state stays INVALID and the result is false.
        /// </summary>
        public static bool Powered
        {
            get
            {
                ScannerState state = ScannerState.INVALID;
                try
                {
                    state = ScannerNotifier.DeviceState;
                }
                catch { }
                return ScannerState.DEVICE_ON == state;
            }
        }
        public static TextWriter LogWriter
        {
            get { return m_tw; }
        }
        /// <summary>
        /// Unsubscribes the state handler, drops the thread reference without stopping the thread,
        /// then disposes both managers; the finalizer calls it as well.
        /// </summary>
        public void Dispose()
        {
            ScannerNotifier.ScannerStateChanged -= new ScannerStateListener(m_scanner_ScannerStateChanged);
            m_thread = null;
            OperationModeManager.Dispose();
            ScannerNotifier.Dispose();
        }
        ~ScannerBase()
        {
            Dispose();
        }

        #endregion Static Methods

        #region Implementation of ISPECApp
        public string LogFileName { get { return LogObject.GetLogName(); } }
        public IGetLogData LogObject { get; set; }
        #endregion Implementation of ISPECApp

        #region Implementation of IScannerBase

        public abstract void SetZeroPosition();
        // data sources
        public static bool EmulationMode
        {
            get { return HWDebugging.EmulationMode; }
            set
            {
                HWDebugging.EmulationMode = value;
                USBDevice.EmulationMode = value;
            }
        }

        public virtual bool DetailedLog
        {
            get { return HWDebugging.Trace.CBUSTrace; }
            // Besides the trace flag, the value is pushed to the deflection system when modules
            // exist and that system is IDeflectionSpherical.
            set
            {
                if (melvania.sc.SurphBridge.Scan.Modules != null)
                {
                    var _ds = melvania.sc.SurphBridge.Scan.Modules.DeflectionSystem() as IDeflectionSpherical;
                    if (_ds != null)
                        _ds.DetailedLog = value;
                }
                HWDebugging.Trace.CBUSTrace = value;
            }
        }
        public virtual bool StopMirrorAfterScan
        {
            get { return m_stopMirror; }
            set { m_stopMirror = value; }
        }

        /// <summary>
        /// Gives -1 for a null id, "Unknown", text that does not parse, or zero; for example "0042"
        /// parses to 42, while "0" gives -1.
        /// </summary>
        private static int TryToGetIDFromScanner()
        {
            string _id = null;
            try
            {
                _id = ScannerLibBase.ScannerId;
            }
            catch
            {
            }
            if ((_id != null) && (_id != "Unknown"))
            {
                try
                {
                    int _n = Int32.Parse(_id);
                    return (_n == 0) ? -1 : _n;
                }
                catch
                {
                    return -1;
                }
            }
            return -1;
        }
        /// <summary>
        /// Only a positive id is passed through; zero, a negative value or an exception all give
        /// -1.
        /// </summary>
        public static int TryToGetId()
        {
            try
            {
                int _id = BYUSB0.ScannerIdN;
                if (_id > 0)
                {
                    return _id;
                }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// A checksum mismatch is logged to the static LogWriter, but an exception goes to tw; the
        /// name is stored only after the content is accepted and PrvContent is non-null.
        /// </summary>
        public static bool LoadRprFromByteArray(byte[] bxml, TextWriter tw, string _rprName = null)
        {
            try
            {
                if (!ScannerEnv.SetPrvContent(bxml))
                {
                    LogWriter.WriteLine("RPR Parameter File Checksum Mismatch");
                    return false;
                }
            }
            catch (Exception e)
            {
                tw.WriteLine("Error: " + e.Message + "\n" + e.StackTrace);
                tw.Flush();
                return false;
            }

            if (ScannerEnv.PrvContent != null)
                ScannerEnv.PrvContent.RPRFileName = _rprName;
            return true;
        }

        public virtual void CreateCalculator()
        {
        }
        // Initialization is time consuming; run in a thread to shorten apparent time
        protected void _InitHardware(object ob)
        {
            bool _res = false;
            // Captured before init so the finally block can restore it; because the setter also
            // reaches the deflection system, restoring it after init applies the setting to the
            // system created during init.
            bool _logDetails = DetailedLog;

            lock (this)
            {
                if (m_HardwareInitDone)
                {
                    return;
                }

                try
                {
                    // Turned off before a new ScannerLibBase is built and its parameters
                    // initialized.
                    ScannerLibBase.ScannerOff();
                    ScannerLibBase _scannerLib;
                    _scannerLib = new ScannerLibBase();
                    if (SPHNotificator.m_sphNotificator != null)
                    {
                        SPHNotificator.m_sphNotificator.NotifyHWInitStarted();
                    }
                    _scannerLib.InitParameters(new DeflectionModuleManagerBuilder());
                    var _initOk = ScannerLibBase.Init();

                    // Runs whether or not Init succeeded; the base version does nothing.
                    CreateCalculator();

                    // Op modes are prepared and the done flag set only when Init returned true.
                    if (_initOk)
                    {
                        Scan.OpModes.PrepareForScan();

                        m_HardwareInitDone = true;
                        _res = true;
                    }
                }
                catch (Exception e)
                {
                    LogWriter.WriteLine("Failed to Initialize Scanner: {0}", e);
                }
                finally
                {
                    DetailedLog = _logDetails;
                    // The completion notice is always sent, with false after an exception or a
                    // failed Init.
                    if (SPHNotificator.m_sphNotificator != null)
                    {
                        SPHNotificator.m_sphNotificator.NotifyHWInitCompleted(_res);
                    }
                }
            }
        }
        /// <summary>
        /// The RPR sequence is checked only outside emulation; on a mismatch the parameter content
        /// is reset through ResetPrv and false is returned.
        /// </summary>
        public static bool CheckRpr()
        {
            if (!ScannerEnv.ScannerParametersAvailable)
            {
                LogWriter.WriteLine("Scanner RPR file is not available");
                return false;
            }

            if (!HWDebugging.EmulationMode)
            {
                if (!VerifyRprSequence())
                {
                    LogWriter.WriteLine("Scanner RPR Sequence Mismatch");
                    ScannerEnv.ResetPrv();
                    return false;
                }
            }
            return true;
        }
        public static bool VerifyRprSequence()
        {
            return ScannerEnv.VerifyRprSequence();
        }
        /// <summary>
        /// Reports the power state only when a notificator exists and emulation is off.
        /// </summary>
        public virtual void TryConnection()
        {
            if (SPHNotificator.m_sphNotificator != null)
            {
                if (!HWDebugging.EmulationMode)
                {
                    SPHNotificator.m_sphNotificator.NotifyInstrumentConnected(Powered);
                }
            }
        }
        /// <summary>
        /// In emulation the configured id is returned; otherwise it is TryToGetId, so -1 when no
        /// positive id is read.
        /// </summary>
        public virtual int ScannerID()
        {
            if (HWDebugging.EmulationMode)
            {
                return HWDebugging.EmulationScannerID;
            }
            return TryToGetId();
        }

        public virtual string[] ScannerConfigs()
        {
            // The array order follows the Keys collection of Configs.
            string[] _cfgs = new string[ScannerEnv.OpModes.Configs.Keys.Count];
            ScannerEnv.OpModes.Configs.Keys.CopyTo(_cfgs, 0);
            return _cfgs;
        }

        public virtual string DefaultScannerConfig()
        {
            return ScannerEnv.OpModes.GetDefaultConfig();
        }

        /// <summary>
        /// When CheckRpr fails this returns quietly, without any init notification.
        /// </summary>
        public virtual void InitHardware()
        {
            if (!CheckRpr())
            {
                return;
            }
            InitHardwareX();
        }

        /// <summary>
        /// The XML is UTF-8 encoded and loaded with no name, so RPRFileName is set to null.
        /// </summary>
        public virtual bool GetRpr(string xml)
        {
            var _bytes = System.Text.Encoding.UTF8.GetBytes(xml);
            return LoadRprFromByteArray(_bytes, m_tw);
        }

        /// <summary>
        /// Returns at once; the work runs on m_thread. Because _InitHardware repeats the done check
        /// under the same lock, a thread started while another is initializing exits once the first
        /// has succeeded.
        /// </summary>
        public void InitHardwareX()
        {
            lock (this)
            {
                if (m_HardwareInitDone)
                {
                    return;
                }
                m_thread = new Thread(_InitHardware);
                m_thread.Start(new object[] { });
            }
        }
        /// <summary>
        /// Closes the device and drops the thread reference; the thread itself is not stopped here.
        /// </summary>
        public virtual void Disconnect()
        {
            ScannerLibBase.DeviceClose();
            m_thread = null;
        }
        /// <summary>
        /// False when there is no mirror axis, mirror-down is disabled, or the call throws.
        /// </summary>
        public virtual bool MirrorDown()
        {
            try
            {
                var _mirrorAxis = Scan.Modules.GetMirrorAxis();
                if ((_mirrorAxis != null) && _mirrorAxis.MirrorDownEnabled)
                {
                    return _mirrorAxis.MirrorDown();
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Returns -500 when there is no pan axis or reading the position throws, so callers must
        /// treat that value as no reading.
        /// </summary>
        public virtual double Position()
        {
            try
            {
                var _panAxis = Scan.Modules.GetPanAxis();
                if (_panAxis == null)
                {
                    return -500;
                }
                return _panAxis.GetPosition();
            }
            catch
            {
                return -500;
            }
        }
        public virtual void SoundOn()
        {
            OperationModeManager.Instance.SoundOn(ScanSound);
        }

        /// <summary>
        /// Null when there is no motor fan; otherwise a new wrapper on each call.
        /// </summary>
        public virtual IHardwareComponentState GetMotorFan()
        {
            var _fan = OperationModeManager.Modules.GetMotorFan();
            return (_fan == null) ? null : new FanState(_fan);
        }

        public virtual IHardwareComponentState GetOpticalFan()
        {
            var _fan = OperationModeManager.Modules.GetOpticalFan();
            return (_fan == null) ? null : new FanState(_fan);
        }
        public virtual bool IsUSBReady()
        {
            return (USBDevice.Instance != null) && (USBDevice.Instance.Ready);
        }

        /// <summary>
        /// Stops the scan, or cancels then stops each axis that exists. It then waits up to 2000 ms
        /// for m_thread, aborts it if it is still alive, and forces a collection and pending
        /// finalizers. Any exception is logged, not rethrown.
        /// </summary>
        public virtual void StopCurrentScan()
        {
            try
            {
                if (m_ss != null)
                {
                    m_ss.StopScan();
                }
                else
                {
                    var _panAxis = Scan.Modules.GetPanAxis();
                    if (_panAxis != null)
                    {
                        _panAxis.Cancel();
                        _panAxis.Stop();
                    }
                    var _mirrorAxis = Scan.Modules.GetMirrorAxis();
                    if (_mirrorAxis != null)
                    {
                        _mirrorAxis.Cancel();
                        _mirrorAxis.Stop();
                    }
                }
                LogWin.Default.Log.WriteLine("StopScan ended");
                if ((m_thread != null) && m_thread.IsAlive)
                {
                    if ((m_thread != null) && m_thread.IsAlive && (!m_thread.Join(2000)))
                    {
                        HWEnv.WriteLine("***StopCurrentScan Join timed out, aborting thread {0}", m_thread.Name);
                        m_thread.Abort();
                    }
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception _e)
            {
                LogWin.TraceError(_e);
            }
        }
        /// <summary>
        /// True when no thread was started or the last one has ended.
        /// </summary>
        public virtual bool IsIDLE()
        {
            return ((m_thread == null) || (!m_thread.IsAlive));
        }
        /// <summary>
        /// Powers the mirror axis down before MirrorDown; any exception, including one from a
        /// missing axis, is swallowed.
        /// </summary>
        public virtual void StopMirror()
        {
            try
            {
                var _mirrorAxis = Scan.Modules.GetMirrorAxis();
                _mirrorAxis.PowerDown();
                MirrorDown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the SOFT, RAYS and PIXELS bits one by one and drops any others; for example
        /// SOFT|PIXELS gives CalibrSect.SOFT|PIXELS, and no bits give NONE.
        /// </summary>
        public static norlania.lib.math.scan.CalibrSect ConvertCalibrOptions(norlania.lib.math.scan.ScanCalibrationOptions so)
        {
            norlania.lib.math.scan.CalibrSect _sect = norlania.lib.math.scan.CalibrSect.NONE;
            if ((so & norlania.lib.math.scan.ScanCalibrationOptions.SOFT) != 0)
            {
                _sect |= norlania.lib.math.scan.CalibrSect.SOFT;
            }
            if ((so & norlania.lib.math.scan.ScanCalibrationOptions.RAYS) != 0)
            {
                _sect |= norlania.lib.math.scan.CalibrSect.RAYS;
            }
            if ((so & norlania.lib.math.scan.ScanCalibrationOptions.PIXELS) != 0)
            {
                _sect |= norlania.lib.math.scan.CalibrSect.PIXELS;
            }
            return _sect;
        }
        #endregion Implementation of IScannerBase

        public bool ZeroMarkFound
        {
            get;
            set;
        }

        public bool ForceFindZero
        {
            get;
            set;
        }
    }
}
