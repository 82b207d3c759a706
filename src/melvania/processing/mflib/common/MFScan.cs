using System.Collections.Generic;
using melvania.processing.mflib.resolve;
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

        internal MFResolve Chain;

        public void ClearChain()
        {
            Chain = null;
        }

        public MFScene MakeScene(MFFiltersExt parm, SphericalArea[] areas)
        {
            return new MFScene(this, parm, areas);
        }
    }
}
