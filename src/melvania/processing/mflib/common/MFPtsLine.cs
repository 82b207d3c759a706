namespace melvania.processing.mflib.common
{
    public enum MFPtsType
    {
        Phases,
        AmpDist
    }

    /// <summary>
    /// One raw line (a mirror revolution): NPts records of LPt ints in Points. Phases records are
    /// [flag, AX, AY, amp0, ph0, amp1, ph1, ...], other types [flag, AX, AY, amp, dist].
    /// </summary>
    public class MFPtsLine
    {
        public int NPts, LPt;
        public int X0, DX;
        public int[] Points;
        public MFPtsType Type;

        public MFPtsLine(MFPtsType type, int lpt, int npts, int x0, int dx)
        {
            Type = type; LPt = lpt; NPts = npts; X0 = x0; DX = dx;
            Points = new int[lpt * npts];
        }
    }
}
