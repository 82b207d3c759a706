/*
 * Shutter that reuses FB_LaserShutter's parameter-driven open, wait and close unchanged.
 */
namespace melvania.sc.ScanLib
{
    public class FB_LaserShutterSol : FB_LaserShutter
    {
        public FB_LaserShutterSol(CBUSStation st) : base(st)
        {
        }
    }
}
