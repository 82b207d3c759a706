using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A CBUS station whose data goes into the ISO stream under PID.
    /// </summary>
    public class FBCBUSDataStream : CBUSFunctionalBlock
    {
        public StreamPacketId PID;

        public FBCBUSDataStream(CBUSStation st) : base(st)
        {
        }
    }
}
