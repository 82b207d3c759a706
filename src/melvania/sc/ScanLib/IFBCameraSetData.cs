/*
 * Camera set data listing its USB cameras as USBCameraData entries.
 */
using melvania.sc.HWCameras;

namespace melvania.sc.ScanLib
{
    public interface IFBCameraSetData
    {
        USBCameraData[] Cameras { get; }
    }
}
