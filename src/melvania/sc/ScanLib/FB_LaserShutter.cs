using System;
using System.Threading;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A shutter on a CBUS station, driven through its shutter parameter; OpenWait polls the
    /// station until it reports the shutter open, for at most OpenTimeoutMs.
    /// </summary>
    public class FB_LaserShutter : CBUSFunctionalBlock, IShutter
    {
        public const int PRM_SHUTTER = 0x1E;
        public const int OpenTimeoutMs = 500;

        public FB_LaserShutter(CBUSStation st) : base(st)
        {
        }

        public void Open()
        {
            Station.WPRM(PRM_SHUTTER, 1);
        }

        public void OpenWait()
        {
            Open();
            DateTime end = DateTime.UtcNow.AddMilliseconds(OpenTimeoutMs);
            while (Station.RPRM(PRM_SHUTTER) != 1)
            {
                if (DateTime.UtcNow > end)
                    throw new ApplicationException(string.Format("{0} on {1} did not open", name(), Station.StationName));
                Thread.Sleep(10);
            }
        }

        public void CloseNoCheck()
        {
            Station.WPRM(PRM_SHUTTER, 0);
        }
    }
}
