// Stand-in for AForge.Video (AForge.NET, Windows DirectShow capture): not served by NuGet; only the members WindowsVideoDevice calls.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public Bitmap Frame { get; private set; }
    }
}
