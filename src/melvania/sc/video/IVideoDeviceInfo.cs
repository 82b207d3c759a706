/*
 * Contract for listing video input devices by name or path, and opening a camera or capture device
 * from a path.
 */
using System.Collections.Generic;
using melvania.lib.Interfaces;
using AForge.Video.DirectShow;

namespace melvania.sc.video
{
	public interface IVideoDeviceInfo
	{
		List<string> GetNames();
		
		List<string> GetPaths();
		
		IDMMCamera Create(string path);
		
		string GetName(string path);
		
		VideoCaptureDevice GetCaptureDevice (string path);
	
		int Count { get; }
	}
}
