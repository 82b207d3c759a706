/*
 * Shutter whose open, wait and close come unchanged from FB_LaserShutter.
 */
namespace melvania.sc.ScanLib
{
    public class FB_LaserShutterStepper : FB_LaserShutter
    {
        public FB_LaserShutterStepper(CBUSStation st) : base(st)
        {
        }
    }
}
