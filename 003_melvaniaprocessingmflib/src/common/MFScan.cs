using System.Collections.Generic;
using norlania.lib.math;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// An opened scan: instrument data (Conf), header (Head), pan range in units and the raw lines.
    /// </summary>
    public class MFScan
    {
        public RayInfoEx Conf;
        public ScanParams Head;
        public int PStart, PEnd;
        public List<MFPtsLine> Lines = new List<MFPtsLine>();
        public Dictionary<string, string> Header = new Dictionary<string, string>();

        public MFScan(RayInfoEx conf)
        {
            Conf = conf;
        }
    }
}
