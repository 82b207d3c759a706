/*
 * Settable holder of encoder values. OperationModeManager returns a new, unset instance when the
 * deflection system has none.
 */
using melvania.lib.Interfaces;

namespace melvania.sc.ScanStreaming
{
    public class EncoderData : IEncoderData
    {
        public double AXR { get; set; }
        public int[] MarkerAngles { get; set; }
        public int EncMirror { get; set; }
        public int EncPan { get; set; }
        public int SupportStart { get; set; }
        public int SupportEnd { get; set; }
        public bool EncHaveSupport { get; set; }
        public int ZeroPanIndex { get; set; }
    }
}
