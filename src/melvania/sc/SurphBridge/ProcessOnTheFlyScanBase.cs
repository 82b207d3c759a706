using melvania.sc.ScanStreaming;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Makes the stream decoder of a scan, with the point filter of the scan kind.
    /// </summary>
    public abstract class ProcessOnTheFlyScanBase
    {
        protected double m_minIntensity;
        protected double m_minMirrorAngle;

        public virtual IC7ProcBuffers GetProc()
        {
            return new C7ProcBuffersV2(1) { MinIntensity = m_minIntensity, MinMirrorAngle = m_minMirrorAngle };
        }
    }
}
