/*
 * Controls power to two USB cameras through a port switch and works out which video moniker
 * belongs to which camera. InitSwitch must run first to create m_FBSwitch, which every power
 * method and LinuxVideoDevice.Init use. DmmCamerasMonikers switches the cameras on one at a time
 * and compares the moniker lists taken in between. FillList then builds up to two cameras from
 * those names, while GetUnfilteredCameras powers both and tries every moniker. On Unix the cameras
 * are LinuxVideoDevice, elsewhere WindowsVideoDevice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using norlania.hwlib.modulebb;
namespace melvania.sc.video {
 public static class UsbCamera {
 #region Instances
 /// <summary>
 /// Null until InitSwitch assigns it.
 /// </summary>
 public static ICameraSwitch m_FBSwitch;
 #endregion
 #region Token
 /// <summary>
 /// Port 40 powers camera 0 and port 41 camera 1; every change is followed by a one-second pause.
 /// </summary>
 public static void ConnectCameras() {
                m_FBSwitch.SetPortStateOn(40);
                m_FBSwitch.SetPortStateOn(41);
                Thread.Sleep(1000);
 }

 public static void DisconnectCameras() {
                m_FBSwitch.SetPortStateOff(40);
                m_FBSwitch.SetPortStateOff(41);
                Thread.Sleep(1000);
 }

 /// <summary>
 /// An index other than 0 or 1 throws before any switching or sleeping.
 /// </summary>
 public static void CameraOn(int ind) {
                if(ind == 0) {
                    m_FBSwitch.SetPortStateOn(40);
                 }
                 else if(ind == 1)
                 {
                    m_FBSwitch.SetPortStateOn(41);
                }
                else {
                    throw new ArgumentOutOfRangeException("ind");
                }
                Thread.Sleep(1000);
  }
 #endregion
 #region Camera List, Open, Close, Filter
 /// <summary>
 /// A failure is only logged, which can leave m_FBSwitch null, or assigned but not initialised.
 /// </summary>
 public static void InitSwitch() {
    try{
         m_FBSwitch = new BG10Module();
         m_FBSwitch.InitializeHardware();
    }
    catch(Exception e) {
        HWEnv.WriteLine("Intialize FB_Switch failed {0}", e);
    }
 }

        /// <summary>
        /// For each video4linux entry on USB, returns the symlink text from "usb" up to just before
        /// "/video..." as its moniker. The prefix argument is not used here.
        /// </summary>
        public static List<string> LinuxPathes(string _prefix) 
        {
            var pathes = new List<string>();

            string arguments = "-Al /sys/class/video4linux";
            string output = string.Empty;
            linux.LinuxCmdHelper.StartCommand("ls", arguments, ref output);
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++) 
            {
                var line = lines[i];
                var usbInd = line.IndexOf("usb");
                if (usbInd < 0)
                    continue;
                var ind = line.LastIndexOf("video");
                var videoPath = line.Substring(ind);
                var pid = LinuxVideoDevice.getPID(videoPath);
                var vid = LinuxVideoDevice.getVID(videoPath);
                // The length ind - usbInd - 1 stops before the '/' that precedes the video name.
                line = line.Substring(usbInd, ind - usbInd - 1);
                pathes.Add(line);
            }
            return pathes;
        }

        /// <summary>
        /// On Linux the prefix is ignored; elsewhere a path from VideoDeviceInfo is kept when it
        /// contains the prefix.
        /// </summary>
        public static List<string> Monikers(string _prefix) 
        {
            bool isLinux = (Environment.OSVersion.Platform == PlatformID.Unix);
            if(isLinux) 
            {
                return LinuxPathes(_prefix);
            }
            var m = new List<string>();
            VideoDeviceInfo vdi = new VideoDeviceInfo();
            var paths = vdi.GetPaths();
            foreach (var p in paths) 
            {
                if(p.IndexOf(_prefix) >=0)
                    m.Add(p);
            }
            return m;
        }

        public static List<IDMMCamera> FillList(string _n0, string _n1) 
        {
            return FindCameras(_n0, _n1);
        }

        /// <summary>
        /// Powers both cameras after a full power-off, then tries every moniker. n counts each
        /// moniker, so one that fails still uses up its index.
        /// </summary>
        public static List<IDMMCamera> GetUnfilteredCameras(string _prefix) 
        {
            var m = new List<IDMMCamera>();
            DisconnectCameras();
            CameraOn(0);
            CameraOn(1);
            var monikers = Monikers(_prefix);
            int n = 0;
            bool isLinux = (Environment.OSVersion.Platform == PlatformID.Unix);
            foreach (var mon in monikers) 
            {
                IDMMCamera c;
                if(isLinux) 
                {
                    c = new LinuxVideoDevice();
                } else {
                    c = new WindowsVideoDevice();
                }
                if(c.Initialize(mon, n)) 
                {
                    m.Add(c);
                }
                n++;
            }
            return m;
        }

        /// <summary>
        /// Returns 0 to 2 cameras. If camera 0 fails, camera 1 sits at list position 0 but keeps
        /// index 1.
        /// </summary>
        private static List<IDMMCamera> FindCameras(String _n0, String _n1) 
        {
            List<IDMMCamera>  m = new List<IDMMCamera>();
            var c = CreateCamera(_n0, 0);
            if(c != null) m.Add(c);
            c = CreateCamera(_n1, 1);
            if(c != null) m.Add(c);
            return m;
        }

        private static IDMMCamera CreateCamera(String _mon, int ind)
        {
            bool isLinux = (Environment.OSVersion.Platform == PlatformID.Unix);
            IDMMCamera c;
            if(isLinux) {
                c = new LinuxVideoDevice();
            } else {
                c = new WindowsVideoDevice();
            }
            if(c.Initialize(_mon, ind))
                return c;
            return null;
        }

        /// <summary>
        /// Example: monikers {a} with both cameras off, {a,b} after camera 0 on, and {a,b,c} after
        /// camera 1 on give monikers0 {b} and monikers1 {c}. Camera 0 stays powered while camera 1
        /// is switched on.
        /// </summary>
        public static void DmmCamerasMonikers(string _prefix, out string _name0, out string _name1) 
        {
            DisconnectCameras();

            var monikers = Monikers(_prefix);
            CameraOn(0);
            var monikers0 = Monikers(_prefix);
            CameraOn(1);
            var monikers1 = Monikers(_prefix);

            // Remove from monikers1 monikers0 and monikers
            if (monikers0.Count != 0) {
                foreach (var mon in monikers) { monikers0.Remove(mon);  }
            }
            if (monikers1.Count != 0) {
                foreach (var mon in monikers) {  monikers1.Remove(mon);  }
                foreach (var mon in monikers0) {  monikers1.Remove(mon);  }
            }
            // An empty string means that camera was absent or that more than one name was left.
            _name0 = CheckCamerasNames(monikers0, 0);
            _name1 = CheckCamerasNames(monikers1, 1);
        }

       private static string CheckCamerasNames(List<string> _names, int _ch)
        {
            if (_names.Count == 0)
            {
                LogWin.Default.Log.WriteLine("***Camera{0} absent", _ch);
            }
            else if (_names.Count > 1)
            {            
                LogWin.Default.Log.WriteLine("*****Error: More than 1 Camera{0}", _ch);
            }
            else
            {
                LogWin.Default.Log.WriteLine("Camera{0} name {1}", _ch, _names[0]);
                return (_names[0]);
            }
            return ("");
        }

        /// <summary>
        /// Mirrors CameraOn: an index other than 0 or 1 throws before switching.
        /// </summary>
        public static void CameraOff(int ind) {
            if(ind == 0) {
                m_FBSwitch.SetPortStateOff(40);
            }
            else if(ind == 1)
            {
                m_FBSwitch.SetPortStateOff(41);
            }
            else {
                throw new ArgumentOutOfRangeException("ind");
            }
             Thread.Sleep(1000);
        }
        #endregion
    } // UsbCamera
} // melvania.sc.video
