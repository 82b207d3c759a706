/*
 * Wraps one DirectShow capture device as a camera that takes a still by letting the video stream
 * run until a set number of frames has arrived. Setup goes either through Initialize with a device
 * path or through the internal constructor; both end in Init, which records the supported frame
 * sizes, picks a resolution and hooks the device events. GetStillImage starts the device and
 * polls, while the NewFrame handler on the capture thread counts frames, keeps the latest one and
 * raises requestedToStop once the count is reached. MakeShot wraps that call, rotating and saving
 * the returned image.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Drawing.Imaging;
using AForge.Video.DirectShow;
using melvania.lib.Interfaces;
using melvania.lib.HWEnv;

namespace melvania.sc.video {
	public class WindowsVideoDevice : IDMMCamera {
		#region Init

		private VideoCaptureDevice videoDevice;
		/// <summary>
		/// Keyed by frame size; Add throws if two capabilities report the same size, so each size
		/// must appear only once per list.
		/// </summary>
		Dictionary<Size, VideoCapabilities> VideoResList = new Dictionary<Size, VideoCapabilities>();
		Dictionary<Size, VideoCapabilities> SnapShotResList = new Dictionary<Size, VideoCapabilities>();

		/// <summary>
		/// Requested resolution at setup; SetResolution replaces it with MaxVideoSize when the
		/// device does not list this size.
		/// </summary>
		Size m_resKey = new Size(2592, 1944);

		protected VideoCapabilities[] videoCapabilities;

		protected VideoCapabilities[] snapshotCapabilities;

		void EnumeratedSupportedFrameSizes (VideoCaptureDevice videoDevice)
		{
			videoCapabilities = videoDevice.VideoCapabilities;
			snapshotCapabilities = videoDevice.SnapshotCapabilities;
			foreach (VideoCapabilities vCap in videoCapabilities)
				VideoResList.Add(vCap.FrameSize, vCap);
			foreach (VideoCapabilities sCap in snapshotCapabilities)
				SnapShotResList.Add(sCap.FrameSize, sCap);
		}

		/// <summary>
		/// Must run before any other member uses videoDevice or the capability arrays;
		/// SetResolution relies on both size lists already being filled.
		/// </summary>
		private void Init (VideoCaptureDevice _videoDevice)
		{
			videoDevice = _videoDevice;
			EnumeratedSupportedFrameSizes (_videoDevice);
			videoCapabilities = videoDevice.VideoCapabilities;
			snapshotCapabilities = videoDevice.SnapshotCapabilities;
			SetResolution(m_resKey);
			videoDevice.VideoResolution = VideoResList[m_resKey];
			videoDevice.NewFrame += new AForge.Video.NewFrameEventHandler (videoSource_NewFrame);
			videoDevice.VideoSourceError += new AForge.Video.VideoSourceErrorEventHandler (videoSource_VideoSourceError);
			videoDevice.PlayingFinished += new AForge.Video.PlayingFinishedEventHandler (videoSource_PlayingFinished);
		}

		// New frame received by the player
		private delegate void NewFrameHandler (object sender, ref Bitmap image);

		#endregion

		private CameraParams m_params = new CameraParams();

		public WindowsVideoDevice() {}

		/// <summary>
		/// A null or empty path skips device setup yet still returns true, leaving the device
		/// unset; any failure, including an unknown path, is logged and gives false.
		/// </summary>
		public bool Initialize(string _path, int _num)
		{
			try
			{
				path = _path;
				if (!string.IsNullOrEmpty(_path))
				{
					VideoDeviceInfo info = new VideoDeviceInfo ();
					var paths = info.GetPaths ();
					if(!paths.Contains(_path)) throw new Exception ("wrong path");
					m_Capture = info.GetCaptureDevice (_path);
					m_name = info.GetName (_path);
					m_num = _num;
					Init ();
				}
			}
			catch (Exception ex)
			{
				HWEnv.Log.WriteLine("WindowsVideoDevice Initialize Error:");
				HWEnv.Log.WriteLine(ex.Message);
				return false;
			}
			return true;
		}

		internal void Init()
		{
			Init (m_Capture);
		}

		internal WindowsVideoDevice (VideoCaptureDevice _videoDevice)
		{
			Init (_videoDevice);
		}

		internal Size[] VideoCapabilities {
			get {
				Size[] sizes = new Size[videoCapabilities.Length];
				for (int i = 0; i < sizes.Length; i++) {
					sizes [i] = videoCapabilities [i].FrameSize;
				}
				return sizes;
			}
		}

		/// <summary>
		/// Picks the size with the strictly largest width, keeping the first on ties: from 640x480,
		/// 1280x720, 1280x960 it returns 1280x720. With no capabilities it returns Size.Empty.
		/// </summary>
		internal Size MaxVideoSize {
			get {
				Size s=System.Drawing.Size.Empty;
				for (int i = 0; i < videoCapabilities.Length; i++) {
					Size size = videoCapabilities [i].FrameSize;
					if (s.Width < size.Width) s = size;
				}
				return s;
			}
		}

		internal Size[] ShotCapabilities {
			get {
				Size[] sizes = new Size[snapshotCapabilities.Length];
				for (int i = 0; i < sizes.Length; i++) {
					sizes [i] = snapshotCapabilities [i].FrameSize;
				}
				return sizes;
			}
		}


		internal Size MaxShotSize {
			get {
				Size s = System.Drawing.Size.Empty;
				for (int i = 0; i < snapshotCapabilities.Length; i++) {
					Size size = snapshotCapabilities [i].FrameSize;
					if (s.Width < size.Width) s = size;
				}
				return s;
			}
		}


		// Current video frame
		private Bitmap currentFrame = null;
		// Video source error description
		private string lastMessage = null;

		/// <summary>
		/// Guards currentFrame and the frame counters, which the capture thread's handlers and
		/// GetStillImage share.
		/// </summary>
		private readonly object sync = new object ();

		/// <summary>
		/// Volatile because GetStillImage polls it outside the lock while the capture thread sets
		/// it.
		/// </summary>
		private volatile bool requestedToStop = false;

		private string path;

		private VideoCaptureDevice m_Capture;

		// New frame received by the player
		private void videoSource_NewFrame(object sender, AForge.Video.NewFrameEventArgs eventArgs)
		{
			if (!requestedToStop)
			{
				// get new frame
				m_skippedShots = 0;
				// The frame is cloned so the kept bitmap stays valid after the event returns.
				Bitmap bitmap = (Bitmap)eventArgs.Frame.Clone ();

				lock (sync)
				{
					// dispose old frame
					if (currentFrame != null)
					{
						currentFrame.Dispose ();
						currentFrame = null;
					}
					currentFrame = bitmap;
					lastMessage = null;
					nFrame++;
					// Reaching NFRAME ends the capture, and that frame becomes the result; earlier
					// frames are written out only when saving is on. With NFRAME 8, frames 1 to 7
					// are saved and frame 8 is returned.
					if (nFrame >= NFRAME)
						requestedToStop = true;
					else if (m_SaveFrames) {
						string folder = System.IO.Path.GetDirectoryName (m_fn);
						string fn = System.IO.Path.GetFileNameWithoutExtension (m_fn);
						// For m_fn shots\a.png and frame 3 this gives shots\a_3.jpg, always as
						// JPEG whatever the target format.
						string frameFile = System.IO.Path.Combine(folder,fn + "_" + nFrame.ToString() + ".jpg");
						bitmap.Save (frameFile, ImageFormat.Jpeg);
					}
				}
			}
			else
			{
				// Counts frames that arrive after the stop request; it is reset whenever a frame
				// is accepted.
				m_skippedShots++;
			}
		}

		// Error occurred in the video source
		private void videoSource_VideoSourceError (object sender, AForge.Video.VideoSourceErrorEventArgs eventArgs)
		{
			lastMessage = eventArgs.Description;
		}

		// The video source finished playing
		private void videoSource_PlayingFinished (object sender, AForge.Video.ReasonToFinishPlaying reason)
		{
			switch (reason)
			{
				case AForge.Video.ReasonToFinishPlaying.EndOfStreamReached:
					lastMessage = "Video has finished";
					break;
				case AForge.Video.ReasonToFinishPlaying.StoppedByUser:
					lastMessage = "Video was stopped";
					break;
				case AForge.Video.ReasonToFinishPlaying.DeviceLost:
					lastMessage = "Video device was unplugged";
					break;
				case AForge.Video.ReasonToFinishPlaying.VideoSourceError:
					lastMessage = "Video has finished because of error in video source";
					break;
				default:
					lastMessage = "Video has finished for unknown reason";
					break;
			}
		}

		/// <summary>
		/// Returns the text between the last two '#' characters of the moniker, so a#b#c gives b;
		/// the moniker needs at least two '#'.
		/// </summary>
		public string DeviceInstancePath
		{
			get {
				string devPath = m_Capture.Source;
				int sLast = devPath.LastIndexOf ('#');
				int sSecondLast = devPath.LastIndexOf ('#',sLast-1);
				return devPath.Substring (sSecondLast+1, sLast-sSecondLast-1);
			}
		}


		void videoDevice_SnapshotFrame (object sender, AForge.Video.NewFrameEventArgs eventArgs)
		{
			lock (sync) {
				if (++nShot >= 1) {
					requestedToStop = true;
					currentFrame = (Bitmap)eventArgs.Frame.Clone ();
				}
				else
					videoDevice.SimulateTrigger ();
			}
		}

		bool m_SaveFrames;
		string m_fn;
		#region IDMMCamera implementation
		int nShot = 0;

		public bool MakeShot (string _fname, ImageFormat _fmt, DateTime _timeoutTime, 
			bool _saveFrames = false)
		{		
			try {
				m_SaveFrames= _saveFrames;
				m_fn = _fname;
				// NFRAME is passed back in, so the frame count set through NFrame applies.
				var img = GetStillImage (NFRAME, _timeoutTime, _saveFrames);
				if (img == null) {
					HWEnv.Log.WriteLine("**** Null image in MakeShot");
					return false;
				} else {
					// The caller owns the returned bitmap, so it is disposed here after being
					// rotated by the configured RotateFlip and saved.
					using (img) {
						img.RotateFlip (m_params.RotateFlip);
						HWEnv.Log.WriteLine("Saving Image to {0}", _fname);
						img.Save(_fname, _fmt);			
					}
					return true;
				}
			} catch (Exception ex) {
				HWEnv.WriteLine("Exception in MakeShot {0}", ex);
				return false;
			}
		}

		public CameraMode GetExposure (out int _min, out int _max, out int _val)
		{
			int def, step;
			CameraControlFlags flags;
			videoDevice.GetCameraPropertyRange(CameraControlProperty.Exposure, out _min, out _max, out def, out step, out flags);
			videoDevice.GetCameraProperty (CameraControlProperty.Exposure, out _val, out flags);
			// Relies on CameraMode sharing numeric values with CameraControlFlags, since the flags
			// are cast across directly; SetExposure casts the other way.
			return (CameraMode)flags;
		}

		public bool SetExposure (int _val, CameraMode _manual)
		{
			CameraControlFlags flags = (CameraControlFlags)_manual;
			return videoDevice.SetCameraProperty(CameraControlProperty.Exposure, _val, flags);
		}

		public List<Size> GetResolutions ()
		{
			List<Size> list = new List<Size>();
			foreach(Size sz in VideoResList.Keys)
				list.Add(sz);
			return list;
		}

		public void SetResolution (Size sz)
		{
			// An unknown size falls back to the widest supported one; when the snapshot list is
			// not empty it must hold the same size, or the indexer throws.
			if(!VideoResList.ContainsKey(sz))
				sz = MaxVideoSize;
			m_resKey = sz;
			videoDevice.VideoResolution = VideoResList[m_resKey];
			if(snapshotCapabilities != null && snapshotCapabilities.Length>0)
				videoDevice.SnapshotResolution = SnapShotResList[m_resKey];
		}

		private int NFRAME = 8;
		private int m_skippedShots;
		private int m_num;

		bool firstrun = true;
		public Bitmap GetStillImage (int n, DateTime _timeoutTime, bool _saveFrames = false)
		{

			lock (sync) {
				
				// Refuses to start while a previous capture is still running, except on the first
				// call, when requestedToStop starts false.
				if (!requestedToStop && !firstrun)
					return null;
				
				firstrun = false;
				requestedToStop = false;
				// Resets the target count and the counter under the lock before the device starts,
				// so the handler counts from zero.
				NFRAME = n;
				nFrame = 0;
				currentFrame = null;
			}


			videoDevice.Start ();
			while(true)
			{
				// Application.DoEvents():Windows.Forms.Application.DoEvents

				Application.DoEvents ();	

				// Polls every 100 ms, pumping Windows messages in between, until the NewFrame
				// handler sets requestedToStop.
				Thread.Sleep (100);

				if (!requestedToStop) {
																					
					// Gives up 20 seconds before the deadline: with a deadline 60 s away, null is
					// returned after about 40 s. Setting requestedToStop lets the next call start.
					if (DateTime.Now > _timeoutTime - TimeSpan.FromSeconds (20)) {
						requestedToStop = true;
						videoDevice.Stop ();
						return null;
					}
				}
				else
					break;
			}
			
			videoDevice.Stop ();

		     // The last accepted frame, which the caller must dispose.
		     return currentFrame;				
		}

		public string Name {
			get {
				// For m_num 2 this gives DMM-1313{2}.
				return "DMM-1313{"+m_num.ToString()+"}";
			}
		}

		public void Close ()
		{
			videoDevice.Stop ();
		}

		public void SetParams(bool _connectEveryScan, bool _adjustEveryShot, int _optBrightness)
		{

		}

		public void SetParams(CameraParams _params)
		{
			m_params = _params;
		}

		public double HAngle {
			get;
			set;
		}

		/// <summary>
		/// GetStillImage overwrites this with its n argument.
		/// </summary>
		public int NFrame {
			get {
				return NFRAME;
			}
			set {
				NFRAME = value;
			}
		}

		private int nFrame = 0;

		#endregion

		#region IDMMCamera implementation
		string m_name = "";

		#endregion
	}
}
