namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Decoder for the mobile scan's stripes.
    /// </summary>
    public class ProcessOnTheFlyStripes : ProcessOnTheFlyScanBase
    {
        public ProcessOnTheFlyStripes(string cfg, double minIntensity, double minMirrorAngleDeg)
        {
            m_minIntensity = minIntensity;
            m_minMirrorAngle = minMirrorAngleDeg;
        }
    }
}
