namespace melvania.processing.mflib.common
{
    /// <summary>
    /// Hands the lines of one area on to a collector shared by all areas.
    /// </summary>
    public class MFCombinePoints : MFProcessResolvedPoints
    {
        MFCollectResolvedPoints m_coll;

        public MFCombinePoints(MFCollectResolvedPoints coll)
        {
            m_coll = coll;
            m_coll.Feeders++;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            m_coll.Process(pts);
            if (m_coll.IsComplete)
                EndProcess();
        }

        public override void Abort()
        {
            m_coll.Abort();
        }

        public override void DoClose()
        {
            if (--m_coll.Feeders <= 0)
                m_coll.EndProcess();
        }
    }
}
