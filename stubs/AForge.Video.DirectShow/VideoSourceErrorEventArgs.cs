// Stand-in for AForge.Video (AForge.NET, Windows DirectShow capture): not served by NuGet; only the members WindowsVideoDevice calls.
using System;

namespace AForge.Video
{
    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    public class VideoSourceErrorEventArgs : EventArgs
    {
        public string Description { get; private set; }
    }
}
