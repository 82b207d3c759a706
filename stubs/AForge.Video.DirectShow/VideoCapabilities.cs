// Stand-in for AForge.Video.DirectShow (Windows DirectShow capture): not served by NuGet; only the members WindowsVideoDevice calls.
using System.Drawing;

namespace AForge.Video.DirectShow
{
    public class VideoCapabilities
    {
        public Size FrameSize { get; private set; }
    }
}
