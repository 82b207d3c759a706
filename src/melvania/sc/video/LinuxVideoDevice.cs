/*
 * Drives a V4L2 capture device through libv4l2. A moniker is matched against the symlinks under
 * /sys/class/video4linux to find /dev/videoN. Init then opens that device non-blocking and sets a
 * fixed YUV420 capture format. Still images are fetched with read() rather than streaming,
 * retrying on EAGAIN, and converted to an RGB bitmap; each GetStillImage opens and closes the
 * device itself. The format the driver last accepted is kept in pixformat and supplies the frame
 * size for the read buffer. Exposure goes through the external v4l2-ctl tool, and USB ids come
 * from sysfs; failing system calls end in SysError, which always throws.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using melvania.lib.Interfaces;
using melvania.lib.HWEnv;
using melvania.sc.video;
using linux;
#region Usings
using norlania.lib.system;
using System.Drawing.Imaging;
using System.Linq;
#endregion
namespace melvania.sc.video {
    // Set device name as moniker 
    public class LinuxVideoDevice : IDisposable, IDMMCamera {
#region Definitions
        /// <summary>
        /// Linux open(2) flag values passed to v4l2_open. O_NONBLOCK makes read fail with EAGAIN
        /// instead of waiting, and ReadAgain handles that case.
        /// </summary>
        public const int O_RDWR      = 2;
        public const int O_NONBLOCK  = 2048;
        /// <summary>
        /// Linux errno values, compared with Marshal.GetLastWin32Error. That call returns errno
        /// because the imports below set SetLastError.
        /// </summary>
        public const int EINVAL = 22;
        public const int EINTR = 4;
        public const int EAGAIN = 11;
        public const int EIO = 5;
        public const int V4L2_BUF_TYPE_VIDEO_CAPTURE = 1;
        public const int V4L2_FIELD_INTERLACED = 4;
        public const int V4L2_PIX_FMT_YUV420 = 0x32315559; // 'YU12'
        /// <summary>
        /// Pieces of a Linux ioctl request number: the direction in the top two bits (read, write,
        /// or both for _IOWR), the 'V' type byte in bits 8–15, the argument size in bits 16–29 and
        /// the command number in the low byte.
        /// </summary>
        private const uint IOR  = 0x80000000;
        private const uint IOW  = 0x40000000;
        private const uint IOV  = 0x00005600;

        public const uint VIDIOC_QUERYCAP = (IOR | IOV | (0x68 << 16) | 0);       // 0x80685600
        /// <summary>
        /// Example: IOR|IOW gives 0xC0000000; adding 0x5600, then 44 (0x2C) shifted to 0x002C0000,
        /// then 58 (0x3A) gives the request 0xC02C563A.
        /// </summary>
        public const uint VIDIOC_CROPCAP = (IOR | IOW | IOV | (0x2C << 16) | 58);          
        // _IOWR('V', 58, struct v4l2_cropcap)
        public const uint VIDIOC_S_CROP = (IOW | IOV | (0x14 << 16) | 60);           
        // _IOW('V', 60, struct v4l2_crop);
        public const uint VIDIOC_S_FMT = ( IOR | IOW | IOV | (208 << 16) | 5);    
        // _IOWR('V', 5, struct v4l2_format)
        public const uint VIDIOC_ENUM_FMT = (IOR | IOW | IOV | (64 << 16) | 2);   
        // _IOWR('V', 2, struct v4l2_fmtdesc)
        public const uint VIDIOC_ENUM_FRAMESIZES = 0xC02C564A;                    
        // _IOWR('V', 74, struct v4l2_frmsizeenum)

        private int m_num;
        /// <summary>
        /// Set only when FindByMoniker finds a matching entry; it stays null otherwise, and that is
        /// how a miss is detected.
        /// </summary>
        private string m_mon;
        /// <summary>
        /// Number of frames read per MakeShot; only the last of them is kept.
        /// </summary>
        private int m_nframe = 8;
        /// <summary>
        /// Resolution applied by every Init.
        /// </summary>
        private Size m_resKey = new Size(2592, 1944);
        /// <summary>
        /// Its RotateFlip is applied to each image in MakeShot; SetParams replaces it.
        /// </summary>
        private CameraParams m_params = new CameraParams();
        #endregion
        #region Linux
        [DllImport("libv4l2", SetLastError=true)]
        public static extern int v4l2_close(IntPtr fd);
        /// <summary>
        /// v4l2_open returns -1 on failure, and SafeHandleMinusOneIsInvalid reports -1 as
        /// IsInvalid.
        /// </summary>
        [DllImport("libv4l2", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern SafeVideoDeviceHandle v4l2_open(string name, int flags, int unknown);
        [DllImport("libv4l2", SetLastError=true)]
        public static extern int v4l2_ioctl(SafeVideoDeviceHandle fd, uint req, IntPtr argp);
        [DllImport("libv4l2", SetLastError=true)]
        public static extern int v4l2_read(SafeVideoDeviceHandle fd, IntPtr buffer, int n);

        /// <summary>
        /// Replaced on each Open and disposed by Close, so it is usable only between Init and
        /// Close.
        /// </summary>
        protected SafeVideoDeviceHandle handle;
        /// <summary>
        /// The /dev/videoN path found by FindByMoniker.
        /// </summary>
        protected string path;

        /// <summary>
        /// Optional; when null, the read and format messages are skipped.
        /// </summary>
        public TextWriter Log;
        #endregion
        #region Lifecycle

        /// <summary>
        /// All zero until SetStillFormat stores the driver's answer. ImageSize is therefore 0
        /// before a format is set, and _GetStillImage refuses to read in that state.
        /// </summary>
        protected v4l2_pix_format pixformat = new v4l2_pix_format();
        /// <summary>
        /// Does no work; Initialize must find the device path before Init can open it.
        /// </summary>
        public LinuxVideoDevice() {
        }
#endregion
#region Token
        /// <summary>
        /// Returns false, after logging, when no sysfs entry contains the moniker. The device is
        /// not opened here.
        /// </summary>
        public bool Initialize(string _path, int _num) {
            try{
                FindByMoniker(_path, _num);
            }
            catch(Exception ex) {
                HWEnv.Log.WriteLine("LinuxVideoDevice Initialize Error:");
                HWEnv.Log.WriteLine(ex.Message);
                return false;
            }
            
            return true;
        }
        
        private void FindByMoniker(string _moniker, int _num) {
            HWEnv.Log.WriteLine("LinuxVideoDevice _moniker={0}, num={1}", _moniker, _num);
            string arguments = "-Al /sys/class/video4linux";
            string output = string.Empty;
            LinuxCmdHelper.StartCommand("ls", arguments, ref output);
            HWEnv.Log.WriteLine("Buf={0}", output);
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Starts at 1 to skip the first line of ls -l output, which is its total line.
            for (int i = 1; i < lines.Length; i++) {
                var line = lines[i];
                if(line.IndexOf(_moniker)>=0) {
                    m_num = _num;
                    // Example: an entry ending in '.../usb1/1-1/1-1:1.0/video4linux/video0' yields
                    // 'video0', so path becomes /dev/video0. The first matching line wins.
                    int videoInd = line.LastIndexOf("video");
                    path = "/dev/"+line.Substring(videoInd);
                    m_mon = _moniker;
                    HWEnv.Log.WriteLine("LinuxVideoDevice Path={0}", path);
                    break;
                }
            }
            if(string.IsNullOrEmpty(m_mon)) {
                HWEnv.Log.WriteLine("Invalid moniker: "+_moniker);
                throw new Exception("Invalid moniker: "+_moniker);
            }
        }
#endregion

        /// <summary>
        /// Returns the full /dev paths matching video*, in enumeration order; unlike FindByMoniker
        /// it does not consult sysfs.
        /// </summary>
        public static List<string> Cameras() {
            var videoDevices = new List<string>();
            foreach (string bc in Directory.EnumerateFiles("/dev", "video*")) {
                videoDevices.Add(bc);
            }
            return videoDevices;
        }
        #region Device Open\Close\Init

        /// <summary>
        /// Powers the port switch if needed, opens the device and applies the fixed resolution; a
        /// resolution failure is logged and thrown.
        /// </summary>
        public void Init() {
            // UsbCamera.InitSwitch must already have assigned m_FBSwitch. The switch is
            // initialised here only when it is not yet ready.
            if(!UsbCamera.m_FBSwitch.Ready) {
                UsbCamera.m_FBSwitch.Init();
            }

            // Open throws through CheckHandle when the device cannot be opened, so SetResolution
            // only runs on a valid handle.
            Open(path);

            try{
            SetResolution(m_resKey);
            } catch (Exception ex) {
                HWEnv.WriteLine("Exception in Init {0}", ex);
                throw;
            }
        }

        protected void Open(string path) {
            this.path = path;
            handle = v4l2_open(path, O_RDWR|O_NONBLOCK, 0);
            CheckHandle(path);
        }

        public string Path { get {
            return path;
        } }

        /// <summary>
        /// When v4l2_open returned -1, this ends in SysError with the errno that the open left
        /// behind.
        /// </summary>
        protected void CheckHandle(string path) {
            if (handle.IsInvalid) {
                string[] dirs = Directory.GetDirectories(path);
                HWEnv.WriteLine("Directories on path {0}", dirs);
                SysError(string.Format("can't open video device {0}", path));
            }
        }

        /// <summary>
        /// Close goes through here as well; a later Init opens a fresh handle.
        /// </summary>
        public void Dispose() {
            DisposeHanlde(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the handle closes the descriptor once; the disposing flag is not used.
        /// </summary>
        protected void DisposeHanlde(bool disposing) {
            if(handle != null && !handle.IsInvalid) {
                handle.Dispose();
            }
        }
        #endregion
        #region Ioctl

        /// <summary>
        /// Retries only when a signal interrupted the call (EINTR). Any other failure returns -1
        /// and leaves errno for the caller to read.
        /// </summary>
        public int IoCtl(uint req, IntPtr argp) {
            int returnValue;
            do {
                returnValue = IoCtlOnce(req, argp);
            } while (returnValue == -1 && Marshal.GetLastWin32Error() == EINTR);
            return returnValue;
        }

        public int IoCtlOnce(uint req, IntPtr argp) {
            return v4l2_ioctl(handle, req, argp);
        }
        #endregion
        #region Requests

        /// <summary>
        /// Fills a stack VideoCapability through VIDIOC_QUERYCAP and keeps only its capability
        /// bitmask; a failed call throws.
        /// </summary>
        public unsafe V4L2_CAP GetCap() {
            VideoCapability cap = new VideoCapability();

            if (IoCtl(VIDIOC_QUERYCAP, (IntPtr)(&cap)) < 0)
                SysError("get video device capabilities");
            return (V4L2_CAP)cap.capabilities;
        }

        public unsafe VideoCapInfo GetCapInfo() {
            VideoCapability cap = new VideoCapability();
            if (IoCtl(VIDIOC_QUERYCAP, (IntPtr)(&cap)) < 0)
                SysError("get video device capabilities");

            VideoCapInfo m = new VideoCapInfo() ;

            // driver is a 16-byte field, and card and bus_info are 32 bytes each. Each copy stops
            // at the first zero byte or at the end of the field, taking one byte as one character.
            StringBuilder sb = new StringBuilder(32);
            unsafe {
                for(int i = 0; i < 16; i++) {
                    byte c = *(cap.driver + i);
                    if(c == 0) break;
                    sb.Append((char)c);
                }
            }
            m.Driver = sb.ToString();
            sb.Clear();
            unsafe {
                for(int i = 0; i < 32; i++) {
                    byte c = *(cap.card + i);
                    if(c == 0) break;
                    sb.Append((char)c);
                }
            }
            m.Card = sb.ToString();
            sb.Clear();
            unsafe {
                for(int i = 0; i < 32; i++) {
                    byte c = *(cap.bus_info + i);
                    if(c == 0) break;
                    sb.Append((char)c);
                }
            }
            m.BusInfo = sb.ToString();
            m.Cap = (V4L2_CAP)cap.capabilities;

            return m;
        }

        public unsafe v4l2_cropcap GetCropCap(int ty) {
            v4l2_cropcap cap = new v4l2_cropcap();
            // The type has to be set before the call; the driver fills in the remaining fields.
            cap.type = ty;
            if (IoCtl(VIDIOC_CROPCAP, (IntPtr)(&cap)) < 0)
                SysError("get video device crop capabilities");
            return cap;
        }

        public v4l2_cropcap GetVideoCaptureCropCap() {
            return GetCropCap(V4L2_BUF_TYPE_VIDEO_CAPTURE);
        }

        public unsafe bool SetCropCap(v4l2_cropcap c) {
            // EINVAL yields false instead of an exception; any other errno throws.
            if (IoCtl(VIDIOC_S_CROP, (IntPtr)(&c)) < 0) {
                int e = Marshal.GetLastWin32Error();
                if (e == EINVAL)
                    return false;
                SysError("set video device crop capabilities error", e);
            }
            return true;
        }

        /// <summary>
        /// The driver may adjust width, height, pixel format and sizes to values it supports. The
        /// adjusted struct is written back through fmt.
        /// </summary>
        public unsafe void SetVideoCaptureFormat(ref v4l2_pix_format fmt) {
            v4l2_format f = new v4l2_format();
            f.type = V4L2_BUF_TYPE_VIDEO_CAPTURE;
            f.pix = fmt;
            if (IoCtl(VIDIOC_S_FMT, (IntPtr)(&f)) < 0) 
                SysError("set video device capture format");
            fmt = f.pix;
        }

        /// <summary>
        /// Pins buf during the native read and returns the byte count, or -1 with errno set.
        /// </summary>
        public int Read(byte[] buf, int len) {
            int ret;
            unsafe {
                fixed (byte* ptr = buf) {
                    ret = v4l2_read(handle, (IntPtr)ptr, len);
                }
            }
            return ret;
        }

        public int Read(byte[] buf) {
            return Read(buf, buf.Length);
        }

        /// <summary>
        /// Tries up to attempts times, sleeping delay ms after each EAGAIN. Any other error throws
        /// at once, and using up every attempt throws with the last errno.
        /// </summary>
        public int ReadAgain(byte[] buf, int attempts, int delay) {
            int errno = 0;
            for (int i=0; i<attempts; i++) {
                int ret = Read(buf);
                if (ret < 0) {
                    errno = Marshal.GetLastWin32Error();
                    if (errno == EAGAIN) {
                        // http://linuxtv.org/downloads/v4l-dvb-apis/func-read.html
                        // EAGAIN when the O_NONBLOCK flag was set for the file descriptor.
                        Thread.Sleep(delay);
                    }
                    else {
                        if (Log != null)
                            Log.WriteLine("{0}: read attempt {1}: error", Path, i);
                        SysError("read video error", errno);
                    }
                } else {
                    if (Log != null)
                        Log.WriteLine("{0}: read attempt {1}: OK", Path, i);
                    return ret;
                }
            }
            SysError("read video error", errno);
            // Never reached, because SysError always throws.
            return -1;
        }

        /// <summary>
        /// Reads ifr frames into the same buffer, so only the last frame remains. Each frame may
        /// wait up to 15 tries of 1000 ms; with MakeShot's default of 8, seven frames are
        /// discarded.
        /// </summary>
        internal byte[] _GetStillImage(int ifr=3) {
            int length = ImageSize;
            if (length <= 0)
                throw new ApplicationException(DeviceMessage("video device still image format not set"));
            byte[] buf = new byte[length];
            int ret = 0;
            for(int i =0; i < ifr; i++) {
                ret = ReadAgain(buf, 15, 1000);
            }
            if (Log != null)
                Log.WriteLine("{0}: bytes read: {1}", Path, ret);
            // Only the byte count of the last read is compared with sizeimage; a short frame
            // throws.
            if (ret != length)
                throw new ApplicationException(String.Format("{0}: read length mismatch: expexted {1}, got {2} bytes",
                    Path, length, ret));
            return buf;
        }

        /// <summary>
        /// These reflect the last format stored by SetStillFormat, including one the driver
        /// changed.
        /// </summary>
        public int Width { get { return pixformat.width; }  }

        public int Height { get { return pixformat.height; } }

        public int ImageSize { get { return pixformat.sizeimage; } }

        public int BytesPerLine { get { return pixformat.bytesperline; } }
        
        /// <summary>
        /// Turns a fourcc into text, low byte first, keeping 7 bits per character; bit 31 marks a
        /// big-endian variant and appends '-BE'. Example: 0x32315559 gives 'Y','U','1','2'.
        /// </summary>
        private string fcc2s(uint val)
        {
            string ret = "";
            ret += (char)((val >> 0) & 0x7f);
            ret += (char)((val >> 8) & 0x7f);
            ret += (char)((val >> 16) & 0x7f);
            ret += (char)((val >> 24) & 0x7f);
            if((val & (1 << 31)) != 0)
                ret += "-BE";
            return ret;
        }
        /// <summary>
        /// Reads at most len bytes and stops at the first zero byte, taking one byte as one
        /// character.
        /// </summary>
        private unsafe string bytes2string(byte* bytes, int len)
        {
            string ret = "";

            for (int i = 0; i < len; i++) {
                byte b = bytes[i];
                if(b == 0)
                    break;
                ret += (char)b;
            }

            return ret;
        }

        /// <summary>
        /// Maps the V4L2 frame size types; any other value, including 0, reads as Unknown.
        /// </summary>
        private static string frmtype2s(uint type) {
            switch(type) {
                case 0: return "Unknown";
                case 1: return "Discrete";
                case 2: return "Continuous";
                case 3: return "Stepwise";
                default: return "Unknown";
            }
        }

       

        private static unsafe void print_frmsize(v4l2_frmsizeenum frmsize, char prefix)
        {
            Console.Write("{0}\tSize: {1} ", prefix, frmtype2s(frmsize.type));
            if(frmsize.type == (uint)v4l2_frmsizetypes.V4L2_FRMSIZE_TYPE_DISCRETE) {
                // In the kernel struct, the discrete and stepwise entries share one union. The
                // first two fields at the stepwise address are therefore read as the discrete
                // width and height.
                v4l2_frmsize_discrete* disc = (v4l2_frmsize_discrete*)(&frmsize.stepwise);
                Console.Write("{0}x{1}", disc->width, disc->height);
            } else if(frmsize.type == (uint)v4l2_frmsizetypes.V4L2_FRMSIZE_TYPE_STEPWISE) {
                Console.Write("{0}x%{1} - {2}x{3} with step {4}/{5}",
                              frmsize.stepwise.min_width,
                              frmsize.stepwise.min_height,
                              frmsize.stepwise.max_width,
                              frmsize.stepwise.max_height,
                              frmsize.stepwise.step_width,
                              frmsize.stepwise.step_height);
            }
            Console.Write("\n");
        }
        /// <summary>
        /// Walks the formats by index until VIDIOC_ENUM_FMT fails, which marks the end of the list.
        /// For each format it walks the frame sizes the same way and prints everything to the
        /// console.
        /// </summary>
        public unsafe void FmtDesc() 
        {
            v4l2_fmtdesc fmt = new v4l2_fmtdesc();
            v4l2_frmsizeenum frmsize = new v4l2_frmsizeenum();

            fmt.type = V4L2_BUF_TYPE_VIDEO_CAPTURE;
            fmt.index = 0;


            while (IoCtl(VIDIOC_ENUM_FMT, (IntPtr)(&fmt)) >= 0)
            {
                Console.Write("\tIndex       : {0}\n", fmt.index);
                Console.Write("\tPixel Format: '{0}'", fcc2s(fmt.pixelformat));
                
                Console.Write("\n");
                Console.Write("\tName        : {0}\n", bytes2string(fmt.description, 32));

                frmsize.pixel_format = fmt.pixelformat;
                // The frame size index restarts at 0 for every format.
                frmsize.index = 0;
                while(IoCtl(VIDIOC_ENUM_FRAMESIZES, (IntPtr)(&frmsize)) >= 0) 
                { 
                    print_frmsize(frmsize, '\t');
                    frmsize.index++;
                }

                Console.Write("\n");
                fmt.index++;
            }
        }

        /// <summary>
        /// Requires both capture and read() support, since frames are fetched with read and not by
        /// streaming.
        /// </summary>
        public void SetStillFormat(int width, int height) {
            // http://linuxtv.org/downloads/v4l-dvb-apis/vidioc-querycap.html
            V4L2_CAP cap = GetCap();
            if ((cap & V4L2_CAP.VIDEO_CAPTURE) == 0)
                throw new ApplicationException(DeviceMessage("video device does not support video capture"));
            if ((cap & V4L2_CAP.READWRITE) == 0)
                throw new ApplicationException(DeviceMessage("video device does not support read i/o"));
            // http://linuxtv.org/downloads/v4l-dvb-apis/vidioc-g-fmt.html
            v4l2_pix_format fmt = new v4l2_pix_format();
            fmt.width = width;
            fmt.height = height;
            fmt.field = V4L2_FIELD_INTERLACED;
            fmt.pixelformat = V4L2_PIX_FMT_YUV420;
            SetVideoCaptureFormat(ref fmt);
            // Stored before the check, so Width, Height and ImageSize show the driver's answer
            // even when the format is rejected.
            pixformat = fmt;
            if (fmt.pixelformat != V4L2_PIX_FMT_YUV420) {
                if (Log != null)
                    Log.WriteLine("{0}: video device changed format to {1}", Path, fmt.pixelformat);
                throw new ApplicationException(DeviceMessage("video device does not support YUV420 format"));
            }
        }

        /// <summary>
        /// Must be called right after the failing call, before anything else can change errno.
        /// </summary>
        public void SysError(string msg) {
            SysError(msg, Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Logs the message and errno to the console and to HWEnv.Log, then throws Win32Exception.
        /// The errno becomes its NativeErrorCode, and the message carries the device path.
        /// </summary>
        public void SysError(string msg, int errno) {
            string m = DeviceMessage(msg);
            string mm = String.Format("{0}, errno: {1}", m, errno);

            Console.WriteLine(mm);
            if(HWEnv.Log != null) {
                HWEnv.Log.WriteLine(mm);
            }

            throw new Win32Exception(errno, m);
        }

        public string DeviceMessage(string msg) {
            return String.Format("{0}: {1}", Path, msg);
        }
        #endregion
        #region Camera
        /// <summary>
        /// FixedExposure is written as the same value as Auto.
        /// </summary>
        private int CameraMode2Val(CameraMode cm)
        {
            //V4L2_EXPOSURE_AUTO:
            // 1 Manual exposure
            // 3 Aperture Priority
            if(cm == CameraMode.Auto || cm == CameraMode.FixedExposure)
                return 3;
            return 1;
        }
        /// <summary>
        /// Reads back only Manual or Auto; FixedExposure is never returned.
        /// </summary>
        private CameraMode Val2CameraMode(int val)
        {
            //V4L2_EXPOSURE_AUTO:
            // 1 Manual exposure
            // 3 Aperture Priority
            if(val <= 1)
                return CameraMode.Manual;
            return CameraMode.Auto;
        }

        /// <summary>
        /// _min and _max are fixed here, not read from the device. If a tool call or a parse
        /// throws, _val keeps the value set so far (512 at first) and the mode stays FixedExposure.
        /// </summary>
        public CameraMode GetExposure(out int _min, out int _max, out int _val)
        {
            _min = 8;
            _max = 16384;
            int valMode = 0;
            _val = 512;
            CameraMode m = CameraMode.FixedExposure;
            try
            {
                String output = "";
                RunApplication.StartCommand("v4l2-ctl", "--device=" + this.path + " --get-ctrl=exposure_auto", ref output);
                // Parses the text after the first colon, so 'exposure_auto: 3' gives 3.
                // Int32.Parse accepts the surrounding spaces and the trailing newline.
                valMode = Int32.Parse(output.Substring(output.IndexOf(":") + 1));

                output = "";
                RunApplication.StartCommand("v4l2-ctl", "--device=" + this.path + " --get-ctrl=exposure_absolute", ref output);
                _val = Int32.Parse(output.Substring(output.IndexOf(":") + 1));
                // A mode other than 1 or 2, such as 3, is written again through SetExposure with
                // Auto and the current value, then reported as Auto.
                if(valMode > 2 | valMode < 1)
                {
                    SetExposure(_val, CameraMode.Auto);
                    valMode = 2;
                }
                m = Val2CameraMode(valMode);
            }
            catch(Exception e)
            {
              Console.WriteLine("Error: " + e.Message);
            }
            return m;
        }

        /// <summary>
        /// Sets the mode first, then the absolute value; returns false only when an exception is
        /// thrown.
        /// </summary>
        public bool SetExposure(int _val, CameraMode _mode)
        {
            try
            {
                String output = "";
                int camMode = CameraMode2Val(_mode);
                RunApplication.StartCommand("v4l2-ctl", "--device=" + this.path + " --set-ctrl=exposure_auto=" + camMode.ToString(), ref output);
                Console.WriteLine(output);
                RunApplication.StartCommand("v4l2-ctl", "--device=" + this.path + " --set-ctrl=exposure_absolute=" + _val.ToString(), ref output);
                Console.WriteLine(output);
            }
            catch(Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses only the first format whose fourcc reads YUYV, and only its discrete sizes;
        /// stepwise and continuous ranges are skipped. The list is empty when no YUYV format
        /// exists.
        /// </summary>
        public unsafe List<Size> GetResolutions() {
            var permRes = new List<Size>();

            v4l2_fmtdesc fmt = new v4l2_fmtdesc();
            v4l2_frmsizeenum frmsize = new v4l2_frmsizeenum();

            fmt.type = V4L2_BUF_TYPE_VIDEO_CAPTURE;
            fmt.index = 0;

            while (IoCtl(VIDIOC_ENUM_FMT, (IntPtr)(&fmt)) >= 0)
            {
                if(fcc2s(fmt.pixelformat) == "YUYV"){
                        frmsize.pixel_format = fmt.pixelformat;
                        frmsize.index = 0;
                        while(IoCtl(VIDIOC_ENUM_FRAMESIZES, (IntPtr)(&frmsize)) >= 0) 
                        {
                            if(frmsize.type == (uint)v4l2_frmsizetypes.V4L2_FRMSIZE_TYPE_DISCRETE) {
                                v4l2_frmsize_discrete* disc = (v4l2_frmsize_discrete*)(&frmsize.stepwise);
                                permRes.Add(new Size((int)disc->width, (int)disc->height));
                            }
                            frmsize.index++;
                        }
                    return permRes;
                }
                fmt.index++;
            }
            
            return permRes;
        }

        public void SetResolution(Size sz)
        {
            SetStillFormat(sz.Width, sz.Height);
        }

        /// <summary>
        /// Each call opens the device, applies m_resKey and reads n frames. The finally block
        /// closes the device even when a step fails.
        /// </summary>
        public Bitmap GetStillImage(int n, DateTime _timeoutTime) {
            try {
                Init();
                byte[] yuv = _GetStillImage(n);
                return YuvImage.ToRgbBitmap(yuv, Width, Height, BytesPerLine);
            } finally {
                Close();
            }
        }

        /// <summary>
        /// Any exception is logged and turned into false.
        /// </summary>
        public bool MakeShot(string _fname, ImageFormat _fmt, DateTime _timeoutTime, bool _saveFrames = false) {
            try {
                Bitmap bm = this.GetStillImage(m_nframe, _timeoutTime);
                if (bm == null) {
                    HWEnv.Log.WriteLine("***** Null image in MakeShot");
                    return false;
                }
                using (bm) {
                    bm.RotateFlip(m_params.RotateFlip);
                    HWEnv.Log.WriteLine("Saving Image to {0}", _fname);
                    bm.Save(_fname, _fmt);
                }
                return true;
            }
            catch (Exception ex) {
                Console.WriteLine("***** Exception in MakeShot {0}", ex);
                HWEnv.WriteLine("***** Exception in MakeShot {0}", ex);
                return false;
            }
        }

        
        /// <summary>
        /// Takes the first subdirectory under device/input and returns its id folder with a
        /// trailing slash; ElementAt throws when there is none.
        /// </summary>
        public static string getPID_VID_DIR(string videoN) {
            string inputDir = "/device/input";
            IEnumerable<string> directories = Directory.EnumerateDirectories("/sys/class/video4linux/" + videoN + inputDir);
            string usbpath = directories.ElementAt(0);
            return usbpath + "/id/";
        } 
        public static string getPID(string videoN) {        //#USB-Class path: /sys/class/video4linux/video0/device/input/input30/id/product
            string output = string.Empty;
            string idDir = getPID_VID_DIR(videoN);
             
            string pathname = idDir + "product";
            // Runs cat on the sysfs file and strips every newline from its text.
            LinuxCmdHelper.StartCommand("cat", pathname, ref output);
            return output.Replace("\n", "");
        }
        public static string getVID(string videoN) {        //#USB-Class path: /sys/class/video4linux/video0/device/input/input30/id/vendor
            string output = string.Empty;
            string idDir = getPID_VID_DIR(videoN);
 
            string pathname = idDir + "vendor";
            LinuxCmdHelper.StartCommand("cat", pathname, ref output);
            return output.Replace("\n", "");
        }
        public string PID_VID_DIR {
                get {
                    // Substring(5) drops '/dev/', so '/dev/video0' becomes 'video0'; path must
                    // already be set.
                    return getPID_VID_DIR(this.path.Substring(5));
                }
        }
        public string PID {
                get {
                    return getPID(this.path.Substring(5));
                }
        }
        public string VID {
                get {
                    return getVID(this.path.Substring(5));
                }
        }
        #endregion
#region Interface
        /// <summary>
        /// The number in braces is the index that was passed to Initialize.
        /// </summary>
        public string Name { get { return "DMM-1313{" + this.m_num.ToString() + "}"; } }

        public void Close() {
            Dispose();
        }

        public void SetParams(bool _connectEveryScan, bool _adjustEveryShot, int _optBrightness) {
        }

        /// <summary>
        /// The stored RotateFlip takes effect on the next MakeShot.
        /// </summary>
        public void SetParams(CameraParams _params) {
            m_params = _params;
        }

        public double HAngle
        {
            get;
            set;
        }

       

        /// <summary>
        /// Passed by MakeShot as the number of frames to read.
        /// </summary>
        public int NFrame {
            get { return m_nframe; }
            set { m_nframe = value; }
        }
#endregion
    }// LinuxVideoDevice
}
