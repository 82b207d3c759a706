using Microsoft.Win32.SafeHandles;
using melvania.lib.Interfaces;

namespace melvania.sc.video {
	public class SafeVideoDeviceHandle : SafeHandleMinusOneIsInvalid, ISafeVideoDeviceHandle {
		private SafeVideoDeviceHandle() : base(true) {
		}
		
		protected override bool ReleaseHandle() {
			// Counts success only when v4l2_close returns a value above 0.
			return LinuxVideoDevice.v4l2_close(handle) > 0;
		}

		/// <summary>
		/// Lets the owner close the descriptor ahead of Dispose.
		/// </summary>
		public bool CloseHandle() {
			return ReleaseHandle();
		}

		public int AsInt() {
			return (int) handle;
		}

	}

}
