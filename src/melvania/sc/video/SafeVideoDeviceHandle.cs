using Microsoft.Win32.SafeHandles;
using melvania.lib.Interfaces;

namespace melvania.sc.video {
	public class SafeVideoDeviceHandle : SafeHandleMinusOneIsInvalid, ISafeVideoDeviceHandle {
		private SafeVideoDeviceHandle() : base(true) {
		}
		
		protected override bool ReleaseHandle() {
			// v4l2_close returns 0 on success.
			return LinuxVideoDevice.v4l2_close(handle) == 0;
		}

		/// <summary>
		/// Lets the owner close the descriptor ahead of Dispose, which then does not close it again.
		/// </summary>
		public bool CloseHandle() {
			bool r = ReleaseHandle();
			SetHandleAsInvalid();
			return r;
		}

		public int AsInt() {
			return (int) handle;
		}

	}

}
