/*
 * Builds an MFScan from a .c3d file in one pass over its records. Header entries and coil lines
 * are gathered first, and the smallest and largest azimuth of all points are tracked along the
 * way. The scan areas then come from the ScanAreas header entry, or from the pan range when that
 * entry is absent. Densities and edge angles default when their headers are absent, and PStart and
 * PEnd are taken from the resulting ScanParams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using bs.CorrLib;
using melvania.lib.Streaming;
using norlania.lib.math;
using melvania.processing.mflib.common;

namespace melvania.processing.mflib.readc3d
{
    /// <summary>
    /// Reads the records of a .c3d file. Comments (type 0) hold "Key=Value" header entries; a
    /// section (type 500) holds {tag, encMirr, encPan, wlen} then coil records {tag, len,
    /// 12-word header, n x (azimuth, mirror, intensity, distance)}. Each coil of a work section
    /// (tag units digit 4) becomes one line [flag, AX = mirror, AY = azimuth, amp = intensity << 16,
    /// dist um], flag 2 when there is an echo.
    /// </summary>
    public static class C3DScanReader
    {
        const int COIL_HEAD = 12;

        public static MFScan Read(string fn)
        {
            // No channels are passed, so the resolver gets no wavelengths and Corrector gives the
            // neutral RayCorrData(1, 0) for any index.
            MFScan scan = new MFScan(new RayInfoEx(new SphericalRayDeflector(), null));
            // pmin and pmax hold the smallest and largest azimuth read; with no points they keep
            // the int extremes and feed the angle defaults below.
            int pmin = int.MaxValue, pmax = int.MinValue, type;
            byte[] data;
            using (C3DRecordReader rd = new C3DRecordReader(fn))
                while (rd.Next(out type, out data))
                {
                    if (type == (int)RecType.T_Comment)
                    {
                        string s = Encoding.ASCII.GetString(data);
                        int eq = s.IndexOf('=');
                        if (eq > 0) scan.Header[s.Substring(0, eq)] = s.Substring(eq + 1);
                    }
                    else if (type == (int)RecType.T_C5Section && data.Length >= 16 && BitConverter.ToInt32(data, 0) % 10 == 4)
                    {
                        // The section opens with the four ints {tag, encMirr, encPan, wlen}, so
                        // the first coil starts at byte 16.
                        int p = 16;
                        // A coil is read only while its tag, its length word and its 12-word
                        // header still fit in the data.
                        while (p + 8 + 4 * COIL_HEAD <= data.Length)
                        {
                            // clen counts the 48-byte header and the 16-byte point records; e.g.
                            // clen 208 gives (208 - 48) / 16 = 10 points.
                            int clen = BitConverter.ToInt32(data, p + 4);
                            MFPtsLine line = ReadCoil(data, p + 8, (clen - 4 * COIL_HEAD) / 16);
                            for (int i = 0; i < line.NPts; i++)
                            {
                                // Index 2 of each 5-int record is AY, the azimuth.
                                pmin = Math.Min(pmin, line.Points[5 * i + 2]);
                                pmax = Math.Max(pmax, line.Points[5 * i + 2]);
                            }
                            scan.Lines.Add(line);
                            // Skips the tag and length words plus clen rounded up to a multiple of
                            // 4, e.g. clen 210 advances 8 + 212 bytes.
                            p += 8 + ((clen + 3) & ~3);
                        }
                    }
                }
            SphericalArea[] areas = null;
            string sa;
            if (scan.Header.TryGetValue("ScanAreas", out sa))
            {
                double[][] ar = SphericalAreas.Parse(sa);
                List<double> lrbt = new List<double>();
                foreach (double[] a in ar)
                {
                    // When an area's bottom is negative, both vertical bounds are shifted up by
                    // 360 degrees, so they stay ordered.
                    double sh = a[2] < 0 ? 360 : 0;
                    lrbt.AddRange(new double[] { a[0], a[1], a[2] + sh, a[3] + sh });
                }
                areas = SphericalArea.FromDegArray(lrbt.ToArray());
            }
            // Without a LeftAngle entry the left edge is the smallest azimuth turned from units
            // into degrees, e.g. a quarter turn of units gives 90.
            double left = Get(scan, "LeftAngle", pmin * 360.0 / SphericalAngle.UnitsPerTurn);
            double right = Get(scan, "RightAngle", pmax * 360.0 / SphericalAngle.UnitsPerTurn);
            // Without ScanAreas a single area covers the pan range and mirror angles 45 to 315
            // degrees.
            if (areas == null) areas = SphericalArea.FromDegArray(left, right, 45, 315);
            scan.Head = new ScanParams(Get(scan, "HDens", 10), Get(scan, "VDens", 10), left, right, areas);
            scan.PStart = scan.Head.GetAStart().Units;
            scan.PEnd = scan.Head.GetAEnd().Units;
            return scan;
        }

        static double Get(MFScan scan, string key, double dflt)
        {
            string s;
            double v;
            // Parsing uses the invariant culture, so a decimal point is expected whatever the
            // local settings; a missing key or failed parse gives dflt.
            if (scan.Header.TryGetValue(key, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return dflt;
        }

        static MFPtsLine ReadCoil(byte[] data, int p, int np)
        {
            // The line's X0 and DX are coil header words 6 and 8, at bytes 24 and 32.
            MFPtsLine line = new MFPtsLine(MFPtsType.AmpDist, 5, np, BitConverter.ToInt32(data, p + 24), BitConverter.ToInt32(data, p + 32));
            int q = p + 4 * COIL_HEAD;
            for (int i = 0; i < np; i++, q += 16)
            {
                int dist = BitConverter.ToInt32(data, q + 12);
                int[] pt = line.Points;
                // Only a positive distance counts as an echo; flag 2 is what
                // MFResolvedPoint.PointSet requires.
                pt[5 * i] = dist > 0 ? 2 : 0;
                pt[5 * i + 1] = BitConverter.ToInt32(data, q + 4);
                pt[5 * i + 2] = BitConverter.ToInt32(data, q);
                // Intensity goes to the upper 16 bits, where later steps read it back with >> 16.
                pt[5 * i + 3] = BitConverter.ToInt32(data, q + 8) << 16;
                pt[5 * i + 4] = dist;
            }
            return line;
        }
    }
}
