/*
 * Lists DirectShow video input devices and opens them by their moniker string, which serves as the
 * device path throughout. The device collection is built once in the constructor, and every lookup
 * scans it in order. Create and GetCaptureDevice check the path against GetPaths first and throw
 * for an unknown one, so only listed devices are opened.
 */
using System.Collections.Generic;
using AForge.Video.DirectShow;
using melvania.lib.Interfaces;
using System.Linq;

namespace melvania.sc.video {
	public class VideoDeviceInfo : IVideoDeviceInfo {
		private FilterInfoCollection videoDevices;
		public VideoDeviceInfo ()
		{
			videoDevices = new FilterInfoCollection (FilterCategory.VideoInputDevice);
		}
		#region IVideoDeviceInfo implementation
		
		/// <summary>
		/// Returns the name of the first device with this moniker, or null if no device has it.
		/// </summary>
		public string GetName (string path)
		{
			foreach (FilterInfo dev in videoDevices) {
				if (dev.MonikerString == path) {
					return dev.Name;
				}
			}
			return null;
		}

		
		public List<string> GetNames ()
		{
			List<string> devlist = new List<string> ();
			foreach (FilterInfo dev in videoDevices) {
				devlist.Add (dev.Name);
			}
			return devlist;
		}

		
		public List<string> GetPaths ()
		{
			List<string> devlist = new List<string> ();
			foreach (FilterInfo dev in videoDevices) {
				devlist.Add (dev.MonikerString);
			}
			return devlist;
		}

		
		public IDMMCamera Create (string path)
		{
			if (GetPaths().Contains(path)) {
				return new WindowsVideoDevice(new VideoCaptureDevice(path));
			}
			else
				throw new System.Exception("Invalid device path");
		}
		
		public VideoCaptureDevice GetCaptureDevice(string path)
		{
			if (GetPaths ().Contains (path)) {
				return new VideoCaptureDevice (path);
			} else
				throw new System.Exception ("Invalid device path");
		}


		public int Count {
			get {
				return videoDevices.Count;
			}
		}
		#endregion
	}
}
