using System.Linq;
using melvania.sc.HWCameras;
using melvania.sc.ScanLib;

namespace melvania.lib.RelPRV
{
    public partial class PrvDescription : IFBCameraSetData
    {
        /// <summary>
        /// The Camera child elements of a camera-set block, with their Type, HAngle and DirAngle attributes.
        /// </summary>
        public USBCameraData[] Cameras => Children("Camera")
            .Select(c => new USBCameraData { Type = c.Str("Type"), HAngle = c.Dbl("HAngle"), DirAngle = c.Dbl("DirAngle") }).ToArray();
    }
}
