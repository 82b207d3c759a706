using System;
using System.Drawing;
using norlania.lib.math.geom;

namespace norlania.lib.math.scan
{
    /// <summary>
    /// End of the preview: its image and the converter between its pixels and angles.
    /// </summary>
    public class EVProcPreviewEndArgs : EventArgs
    {
        public Image Image;
        public ScanRect Converter;

        public EVProcPreviewEndArgs(Image _image, ScanRect _converter)
        {
            Image = _image;
            Converter = _converter;
        }
    }
}
