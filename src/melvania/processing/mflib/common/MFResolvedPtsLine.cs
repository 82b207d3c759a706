namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A line of resolved points; Points may be longer than LPts.
    /// </summary>
    public class MFResolvedPtsLine
    {
        public MFResolvedPoint[] Points;
        public int LPts, X0, DX;

        public MFResolvedPtsLine(int n, int x0, int dx)
        {
            Points = new MFResolvedPoint[n];
            LPts = n; X0 = x0; DX = dx;
        }

        public void Realloc(int n, int x0, int dx)
        {
            if (n > Points.Length) Points = new MFResolvedPoint[n];
            LPts = n; X0 = x0; DX = dx;
        }
    }
}
