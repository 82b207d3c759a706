// Stand-in for the native C7 stream decoder: decodes the emulation raw format (README) into coil records.
using System;
using System.Runtime.InteropServices;
using melvania.lib.Interfaces;
using melvania.lib.StreamFormats;

namespace melvania.sc.ScanStreaming
{
    public class C7ProcBuffersV2 : IC7ProcBuffers, IC7Proc
    {
        const int ANGLE_MASK = 0xfffffff;
        const double Turn = 268435456.0;
        const double Clock = 250;

        public static bool initialTimeAlign;
        static long s_timeZero;

        SaveRecHandler m_save;
        SaveCoilHandler m_saveCoil;
        ScanStatusData m_status;
        double[][] m_areas;
        int m_tag;
        int m_coil;
        int m_curPan;

        public C7ProcBuffersV2(int n)
        {
        }

        public double MinIntensity { get; set; }

        /// <summary>
        /// Gets the points kept from each raw record.
        /// </summary>
        public Action<int[], int> PointsDecoded { get; set; }

        /// <summary>
        /// Points with a mirror angle (degrees) outside [MinMirrorAngle, 360 - MinMirrorAngle] are dropped.
        /// </summary>
        public double MinMirrorAngle { get; set; }

        public IC7Proc Proc
        {
            get { return this; }
        }

        public void SetSaveCoilCallback(SaveCoilHandler save)
        {
            m_saveCoil = save;
        }

        public void SetSave(SaveRecHandler save)
        {
            m_save = save;
        }

        public void SetScanStatistics(ScanStatusData status)
        {
            m_status = status;
        }

        public int GetCurPan()
        {
            return m_curPan;
        }

        public void EndSegment()
        {
        }

        public void SetAngleInfo(double eaxr, double hres, double vres, double[][] areas, int[] markerAngles, PanCheckOptions panCheck)
        {
            m_areas = areas;
        }

        public void SetStreamInfo(int recType, int wlen, int encPan, int encMirr)
        {
        }

        public void SetTag(int tag, bool start)
        {
            m_tag = tag;
            if (start)
                m_coil = 0;
        }

        /// <summary>
        /// buf holds one raw record payload: int64 t0, int32 tstep, int32 vstep, then points of
        /// four int32 (azimuth, mirror, intensity, distance).
        /// </summary>
        public void ProcBuffer(int idx, IntPtr buf, int lenBytes)
        {
            if (lenBytes < 16 || (lenBytes - 16) % 16 != 0)
            {
                if (m_status != null)
                    m_status.AddError((short)RecordSourceCodeVerbose.Raw);
                return;
            }
            var words = new int[lenBytes / 4];
            Marshal.Copy(buf, words, 0, words.Length);
            long t0 = (uint)words[0] | ((long)words[1] << 32);
            int tstep = words[2], vstep = words[3];
            int n = (lenBytes - 16) / 16;
            if (!initialTimeAlign)
            {
                s_timeZero = t0;
                initialTimeAlign = true;
            }
            var pts = new int[n * 4];
            int np = 0;
            for (int i = 0; i < n; i++)
            {
                int o = 4 + 4 * i;
                m_curPan = words[o];
                if (words[o + 2] < MinIntensity || !InAreas(words[o], words[o + 1]))
                    continue;
                Array.Copy(words, o, pts, 4 * np, 4);
                np++;
            }
            if (np == 0)
                return;
            if (PointsDecoded != null)
                PointsDecoded(pts, np);
            long tstart = (long)((t0 - s_timeZero) / Clock);
            if (m_tag / 100 == (int)hwParamGroup.CALIBRATIONS || m_tag % 10 != 4)
            {
                if (m_saveCoil != null)
                    m_saveCoil(np, pts, tstart, tstep, vstep, m_coil);
            }
            else
                SaveCoilRecord(pts, np, tstart, tstep, vstep);
            m_coil++;
        }

        void SaveCoilRecord(int[] pts, int np, long tstart, int tstep, int vstep)
        {
            if (m_save == null)
                return;
            var rec = new int[14 + 4 * np];
            rec[0] = m_tag;
            rec[1] = 48 + 16 * np;
            rec[2] = 0x50525553;
            rec[3] = 0x4D454F48;
            rec[6] = (int)tstart;
            rec[7] = (int)(tstart >> 32);
            rec[8] = pts[1];
            rec[9] = pts[4 * (np - 1) + 1];
            rec[10] = vstep;
            rec[11] = (int)(tstep * 1.0e6 / Clock);
            rec[12] = m_coil;
            rec[13] = np;
            Array.Copy(pts, 0, rec, 14, 4 * np);
            var h = GCHandle.Alloc(rec, GCHandleType.Pinned);
            try
            {
                m_save(h.AddrOfPinnedObject(), rec.Length * 4);
            }
            finally
            {
                h.Free();
            }
        }

        bool InAreas(int azimuth, int mirror)
        {
            double m = (mirror & ANGLE_MASK) * 360.0 / Turn;
            if (m < MinMirrorAngle || m > 360 - MinMirrorAngle)
                return false;
            if (m_areas == null)
                return true;
            double p = azimuth * 360.0 / Turn;
            foreach (var a in m_areas)
            {
                if (a == null || a.Length < 4 || p < a[0] || p > a[1])
                    continue;
                double lo = a[2], hi = a[3];
                double mm = m;
                if (mm > hi && mm - 360 >= lo)
                    mm -= 360;
                else if (mm < lo && mm + 360 <= hi)
                    mm += 360;
                if (mm >= lo && mm <= hi)
                    return true;
            }
            return false;
        }
    }
}
