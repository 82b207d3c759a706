/*
 * Camera block data reduced to a single HAngle value.
 */
namespace melvania.sc.ScanLib
{
    public interface IFBCameraData
    {
        double HAngle { get; }
    }
}
