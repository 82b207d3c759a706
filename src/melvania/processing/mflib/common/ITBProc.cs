namespace melvania.processing.mflib.common
{
    /// <summary>
    /// Receives the per-frequency details of the points that MFResolve resolves.
    /// </summary>
    public interface ITBProc
    {
        bool WantLine();
        void SetPointInfo(int n, int ax, int ay, int dist, int flag);
        void SetPoint(int n, int nfr, int amp, int ph, int err);
        void SetFErr(int n, double err0, double err1);
        bool CloseLine();
        void Close(int mainfr);
        void Abort(int mainfr);
    }
}
