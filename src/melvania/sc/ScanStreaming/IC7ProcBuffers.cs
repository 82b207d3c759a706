using System;
using melvania.lib.Interfaces;

namespace melvania.sc.ScanStreaming
{
    public delegate void SaveRecHandler(IntPtr buf, int lenBytes);

    public delegate void SaveCoilHandler(int npts, int[] pts, long tstart, int tstep, int vstep, int ncoil);

    /// <summary>
    /// Decoder of the device stream: raw words in, records to SaveRec (work) or coils to the
    /// SaveCoil callback of Proc (calibration).
    /// </summary>
    public interface IC7ProcBuffers
    {
        IC7Proc Proc { get; }
        void SetSave(SaveRecHandler save);
        void SetScanStatistics(ScanStatusData status);
        int GetCurPan();
        void EndSegment();
        void ProcBuffer(int idx, IntPtr buf, int lenBytes);
        void SetAngleInfo(double eaxr, double hres, double vres, double[][] areas, int[] markerAngles, PanCheckOptions panCheck);
        void SetStreamInfo(int recType, int wlen, int encPan, int encMirr);
        void SetTag(int tag, bool start);
    }
}
