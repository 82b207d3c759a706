/*
 * Shutter with FB_LaserShutter's open and close behaviour on its own station.
 */
namespace melvania.sc.ScanLib
{
    public class FB_APD_Shutter : FB_LaserShutter
    {
        public FB_APD_Shutter(CBUSStation st) : base(st)
        {
        }
    }
}
