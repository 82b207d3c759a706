/*
 * Holds the strings and capability mask read by VIDIOC_QUERYCAP, and a rectangle laid out in
 * sequence to match the kernel's v4l2_rect.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace melvania.sc.video {
public class VideoCapInfo {
	public string Driver;
	public string Card;
	public string BusInfo;
	public V4L2_CAP Cap;
}

	[StructLayout(LayoutKind.Sequential)]
	public struct v4l2_rect { // from linux/videodev2.h
		public int left;
		public int top;
		public int width;
		public int height;
		public override string ToString() {
			return string.Format("L: {0}, T: {1}, W: {2}, H: {3}", left, top, width, height);
		}
	}

}
