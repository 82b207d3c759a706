/*
 * Drives one or more USB cameras as a single camera block. InitHw connects the devices through
 * UsbCamera, picks them either by the vid/pid string or by two stored monikers, and gives every
 * camera the step taken from the camera data. PrepareCameraForScan sets the folder and fresh
 * lists, each MakeShot saves a JPEG per camera and appends a record and a path, and FinishSeries
 * hands both lists back. Status refreshes run under a lock shared by all instances. Each shot or
 * initialization pushes back m_timesleep, after which OnTimer disconnects the cameras.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;
using JetBrains.Annotations;

using melvania.sc.video;

#endregion

namespace melvania.sc.HWCameras
{
    public class FBDMMCameraSet : FBCameraBase, ICameraSet
    {
        private static LogWin Log { get { return LogWin.Default; } }

        #region Constants (3)

        private const string vid = "vid_4332&";
        private const string pid_0 = "pid_1313";
        private const string pid_1 = "pid_1213";
        /// <summary>
        /// Seconds. Used as the capture deadline passed to cameras and as the idle time before
        /// OnTimer may disconnect them.
        /// </summary>
        private const int TSleep = 120;

        private const int TimeSleep = TSleep;
        /// <summary>
        /// Seconds after initialization, stored in m_timeshot.
        /// </summary>
        private const int TimeWaitAfterTurnOn = 10;

        #endregion

        #region Fields (7)

        /// <summary>
        /// Device match strings built from the shared vid part and one pid part. DmmVid_Pid is
        /// static, so the last constructor given data sets it for every instance.
        /// </summary>
        public static string vid_pid0 = vid + pid_0;
        public static string vid_pid1 = vid + pid_1;
        public static string DmmVid_Pid = vid_pid0;
        /// <summary>
        /// Static, so UpdateCameraStatus calls from any instance run one at a time.
        /// </summary>
        [NotNull] private static readonly object _lock = new object();
        private USBCameraData[] m_camsData;

        public bool SaveAllFrames { get; set; }

        private List<string> m_shots;

        private string m_folder;
        private string m_name;
        /// <summary>
        /// Shot counter shared by all cameras in the set; PrepareCameraForScan restarts it at 1.
        /// </summary>
        private int m_nshot;
        private bool m_connected;
        private DateTime m_timeshot;
        private DateTime m_timesleep;
        public List<IDMMCamera> m_cams;
        private List<string> m_files;

        private bool m_Initialized;


        private string m_Name0, m_Name1;

        private CameraStatus m_cameraStatus;

        #endregion

        #region Properties (4)

        public void SetParams(double _twait, bool _connectEveryScan, bool _adjustEveryScan, int _optBrightness)
        {
        }

        public override void SetStopRequest()
        { }

        #endregion
        TimeSpan updateDelay = new TimeSpan(0, 0, 5);

        #region Constructors (2)

        /// <summary>
        /// Keeps the camera data for the step and the direction. An empty array is only logged,
        /// which leaves m_camsData null, so DirAngle reads 0 and InitHw keeps the current HAngle.
        /// </summary>
        public FBDMMCameraSet(USBCameraData[] _camsData)
        {
            m_name = "DMMCameraSet";

            int n = _camsData.Length;
            if (n == 0)
            {
                Log.LogEx.WriteLine("Empty Camera Data for FBDMMCameraSet");
                return;
            }
            m_camsData = _camsData;
            // The first entry's Type chooses the match string: "DMM 133" selects vid_pid0,
            // anything else vid_pid1. A second entry of another type is reported but does not
            // change this choice.
            DmmVid_Pid = m_camsData[0].Type == "DMM 133" ? vid_pid0 : vid_pid1;
            if (n > 1 && m_camsData[0].Type != m_camsData[1].Type)
            {
                HWEnv.WriteErrorLine(" Camera types mismatch {0} {1}", m_camsData[0].Type, m_camsData[1].Type);
            }
        }

        /// <summary>
        /// Wraps an existing camera list and marks it connected without touching the hardware.
        /// </summary>
        private FBDMMCameraSet(List<IDMMCamera> _camList)
        {
            m_cams = _camList;
            m_connected = true;
        }

        private FBDMMCameraSet()
        { }

        #endregion

        #region Methods (31)

        // Private methods (4) 

        private void OnTimer(object state)
        {
            // Disconnects only after the idle deadline set by the last shot or initialization has
            // passed.
            if (m_connected && DateTime.Now > m_timesleep)
            {
                Log.LogEx.WriteLine("Timeout: Turn Cameras Off");
                UsbCamera.DisconnectCameras();
            }
        }

        // Public methods (20) 

        public override void PrepareCameraForScan(string _folder)
        {
            // New lists are created rather than cleared, so lists returned by an earlier
            // FinishSeries keep their contents.
            m_folder = _folder;
            m_shots = new List<string>();
            m_files = new List<string>();
            m_nshot = 1;
        }

        /// <summary>
        /// True only when the camera list holds a camera.
        /// </summary>
        public override bool CheckCameraOn()
        {
            return m_cams != null && m_cams.Count > 0;
        }

        public override bool MakeShot(double _angle)
        {
            if (m_folder == null)
                Log.LogEx.WriteLine("Attempt to take image without regular scan");

            // Write images to the folder
            foreach (IDMMCamera ic in m_cams)
            {
                // m_nshot advances per camera. With cameras A and B, the first call writes
                // imgCamA_001.jpg and imgCamB_002.jpg.
                string filename = Path.Combine(m_folder, string.Format("imgCam{0}_{1:D3}.jpg", ic.Name, m_nshot++));
                // Whole seconds from the tick count (10,000,000 ticks per second), used as the
                // first field of the record "seconds:angle:file:camera:".
                long jt = DateTime.Now.Ticks/10000000;
                DateTime t = DateTime.Now + TimeSpan.FromSeconds(TSleep);
                bool saved = ic.MakeShot(filename, ImageFormat.Jpeg, t, false);
                if (saved)
                {
                    string res = string.Format("{0}:{1:F3}:{2}:{3}:", jt, _angle, Path.GetFileName(filename), ic.Name);
                    m_shots.Add(res);
                    m_files.Add(filename);
                    Log.LogEx.WriteLine("Image saved to {0}", filename);
                }
                else
                {
                    Log.LogEx.WriteLine("****Failed too obtain image from camera {0}", ic.Name);
                    // The first failing camera ends the call. Records of cameras already saved in
                    // this call stay in the lists.
                    return false;
                }

            }
            // A completed round of shots pushes the idle deadline TSleep seconds ahead.
            m_timesleep = DateTime.Now + TimeSpan.FromSeconds(TSleep);
            return true;
        }

        public int GetNFrame(int ind)
        {
            IDMMCamera c = m_cams[ind];
            return c.NFrame;
        }

        public void SetNFrame(int ind, int NF)
        {
            IDMMCamera c = m_cams[ind];
            c.NFrame = NF;
        }

        /// <summary>
        /// Shoots with one camera to a caller-chosen path. The record carries angle 0, and
        /// SaveAllFrames is passed through to the camera.
        /// </summary>
        public bool MakeShot(int ind, string fn)
        {
            if (m_folder == null)
                Log.LogEx.WriteLine("Attempt to take image without regular scan");

            // The idle deadline is moved before the shot, and the same moment serves as the
            // capture deadline.
            m_timesleep = DateTime.Now + TimeSpan.FromSeconds(TSleep);
            // Write images to the folder
            IDMMCamera ic = m_cams[ind];
            long jt = DateTime.Now.Ticks/10000000;
            DateTime t = m_timesleep;
            bool saved = ic.MakeShot(fn, ImageFormat.Jpeg, t, SaveAllFrames);
            if (saved)
            {
                string res = string.Format("{0}:{1:F3}:{2}:{3}:", jt, 0, Path.GetFileName(fn), ic.Name);
                m_shots.Add(res);
                m_files.Add(fn);
            }
            // Returns false when this shot failed; m_shots must exist from PrepareCameraForScan.
            if (!saved || m_shots == null || m_shots.Count == 0) return false;
            return true;
        }

        /// <summary>
        /// Returns the instance's own lists, which stay in use until the next PrepareCameraForScan.
        /// </summary>
        public override List<string> FinishSeries(out List<string> _files)
        {
            _files = m_files;
            return m_shots;
        }

        public List<string> GetCameraNames()
        {
            return m_cams.ConvertAll(x => x.Name);
        }

        public override string name()
        {
            return m_name;
        }


        /// <summary>
        /// Runs InitHw(true) first, so presence means that at least one camera was found.
        /// </summary>
        public override bool CheckHardwarePresence()
        {
            InitializeHardware();
            return m_cams != null && m_cams.Count > 0;
        }

        public override void InitializeHardware()
        {
            InitHw(true);
        }

        public void InitHw(bool use_internal)
        {

            // m_Initialized is set only when no exception occurs, so a failed attempt is retried
            // on the next call.
            if (m_Initialized) return;
            var cams = new List<IDMMCamera>();
            UsbCamera.InitSwitch();
            try
            {
                UsbCamera.ConnectCameras();
                // With use_internal false, every camera matching DmmVid_Pid is taken. With true,
                // two monikers are resolved and kept in m_Name0 and m_Name1 for later status
                // refreshes, and the list is built from them.
                if (!use_internal)
                    cams = UsbCamera.GetUnfilteredCameras(DmmVid_Pid);
                else
                {
                    UsbCamera.DmmCamerasMonikers(DmmVid_Pid, out m_Name0, out m_Name1);
                    cams = UsbCamera.FillList(m_Name0, m_Name1);
                }
                if (cams != null)
                {
                    int n = cams.Count;
                }
                m_Initialized = true;
            }
            catch
            {
                Log.LogEx.WriteLine("DMM Cameras not found");
                // On failure cams is still the empty list created above, so m_cams ends up empty
                // and the instance is flagged for emulation.
                InitInEmulationMode = true;
            }
            m_cams = cams;
            if (m_cams == null || m_cams.Count == 0)
            {
                InitInEmulationMode = true;
            }
            Console.WriteLine("Found {0} cameras", m_cams.Count);
            // only one value is used!
            if (m_camsData != null)
            {
                // One entry gives its own step, and two give the smaller of both (40 and 45 give
                // 40). Any other count leaves HAngle as it was.
                var ndev = m_camsData.Count();
                if (ndev == 1)
                    HAngle = m_camsData[0].HAngle;
                if (ndev == 2)
                    HAngle = Math.Min(m_camsData[0].HAngle, m_camsData[1].HAngle);
            }
            foreach (IDMMCamera ic in m_cams)
            {
                ic.HAngle = HAngle;
            }
            m_connected = true;
            // Initialization counts as activity for the idle timeout.
            m_timesleep = DateTime.Now + TimeSpan.FromSeconds(TSleep);
            m_timeshot = DateTime.Now + TimeSpan.FromSeconds(TimeWaitAfterTurnOn);
        }

        #endregion

        public override double DirAngle
        {
            // Without camera data (an instance from CreateAndCheck) the direction is 0.
            get { return m_camsData == null ? 0 : m_camsData[0].DirAngle; }
            set 
            { 
            }
        }

        public override string Id
        {
            get { return name(); }
        }

        public static ICameraSet CreateAndCheck(bool use_internal)
        {
            // Built without camera data, so DirAngle is 0 and HAngle is not taken from data. The
            // instance is returned even when no camera was found.
            var cam0 = new FBDMMCameraSet();
            cam0.InitHw(use_internal);
            return cam0;
        }

        public override CameraStatus UpdateCameraStatus()
        {
            lock (_lock)
            {
                if (HWDebugging.EmulationMode)
                {
                    m_cameraStatus = CameraStatus.Switched;
                    return m_cameraStatus;
                }
                // Rebuilds m_cams from the monikers found by InitHw, so the status follows what is
                // attached now.
                m_cams = UsbCamera.FillList(m_Name0, m_Name1);
                if (CheckCameraOn())
                {
                    return m_cameraStatus = CameraStatus.Switched;
                }
                return m_cameraStatus = CameraStatus.Absent;
            }
        }

        public void CameraOn(int ind)
        {
            UsbCamera.CameraOn(ind);
        }

        public void CameraOff(int ind)
        {
            UsbCamera.CameraOff(ind);
        }

        public override CameraStatus GetCameraStatus()
        {
            // Cached value from the last UpdateCameraStatus.
            return m_cameraStatus;
        }

        public bool CameraAvailable { get { return m_cameraStatus != CameraStatus.Absent; } }

        public override void SetParameters(CameraParams _cPars)
        {
            // Forwards the same parameters to every camera in the current list.
            foreach (IDMMCamera c in m_cams)
            {
                c.SetParams(_cPars);
            }
        }

        public IDMMCamera GetCamera(int num)
        {
            // Returns null for an index at or past the camera count.
            if (m_cams.Count <= num)
            {
                return null;
            }
            return m_cams[num];
        }


        public int NumCameras { get { return m_cams.Count; } }
    }
}
