// Stand-in for AForge.Video.DirectShow (Windows DirectShow device enumeration): not served by NuGet; only the members melvania.sc.video calls.
using System;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        // CLSID_VideoInputDeviceCategory
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }
}
