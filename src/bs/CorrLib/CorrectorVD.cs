namespace bs.CorrLib
{
    /// <summary>
    /// Amplitude-distance correction of one channel; no channel carries a correction table, so the
    /// distance stays as measured.
    /// </summary>
    public class CorrectorVD
    {
        public CorrectorVD(IRayCorrData data)
        {
        }

        public object CorrectAD(AmpDistPT pt, CorrectionOperation op)
        {
            return new AmpDistPT(pt.Amp, pt.Dist);
        }
    }
}
