using melvania.lib.Interfaces;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// A raster pad with the scan layout (ScanRect) that maps its cells to scan angles, and the
    /// function that turns angles and distance into a point.
    /// </summary>
    public class RSPadCS
    {
        public RSPadM RSP;
        public ScanRect CS;
        public FGetPoint GetPoint;

        public RSPadCS(RSPadM rsp, ScanRect cs, FGetPoint f)
        {
            RSP = rsp; CS = cs; GetPoint = f;
        }
    }
}
