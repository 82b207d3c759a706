/*
 * Declares the single correction operation and a plain amplitude-distance pair that CorrectorVD
 * takes.
 */
namespace bs.CorrLib
{
    public enum CorrectionOperation
    {
        FullCorrection
    }

    public class AmpDistPT
    {
        public int Amp;
        public double Dist;

        public AmpDistPT(int amp, double dist)
        {
            Amp = amp; Dist = dist;
        }
    }
}
