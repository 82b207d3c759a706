/*
 * Scans an amplitude grid pixel by pixel for centres of markers split into a brighter and a darker
 * angular sector, then ranks them; GenMrkLayers can draw found markers into a new pad and a PNG.
 * Each pixel passes a cascade of tests at growing scales. The ring and disc tests are scored by
 * _mstat. A direction histogram then has its two edges located by GetBnd through the InitATan2
 * table, and a sector brightness test follows. Accepted candidates are merged by distance, sorted
 * by a score where lower is better, and truncated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using norlania.lib.math;
using norlania.lib.math.geom;
using melvania.lib.Gen;

namespace melvania.processing.markers.search {
    /// <summary>
    /// Finds cross-shaped markers in the amplitude array "A", can draw them into a marker layer and
    /// picture, and quantises directions into LMDIR = 128 steps over half a turn.
    /// </summary>
    public class CrossMarkerSearch {
        internal const int LMDIR = 128;
        const int LMDIR_SHIFT = 7 + 18;
        private RSPadM m_RSP=null;
        MemS m_Amp;
        int m_NX, m_NY;
        public CrossMarkerSearch(RSPadM _rsp) {
            m_RSP = _rsp;
            m_NX = _rsp.Grid.NX;
            m_NY = _rsp.Grid.NY;
            m_Amp = (MemS)_rsp.GetBedArray("A");
        }

        /// <summary>
        /// Without a pad, m_RSP stays null, so GenMrkLayers returns null for instances built this
        /// way.
        /// </summary>
        public CrossMarkerSearch(MemS _amp) {
            m_RSP = null;
            m_NX = _amp.NX;
            m_NY = _amp.NY;
            m_Amp = _amp;
        }

        public MarkerInPic[] FindMarkers(double _R, int _maxNMarkers, bool _usecenter = false) {
            double min1 = 100, min2 = 100,
                min3 = 100,
                min4 = 100,
                min5 = 100;
            _R = 7;
            LogWin.Default.LogMaint.WriteLine("Search Markers NX={0}, NY={1}: Start!", m_NX, m_NY);
            // Only the arc for x in [-mr2, mr2) is computed, then rotated by quarter turns into
            // four copies, giving 8·mr2 ring points. With radius 7, mr2 = round(4.95) = 5 and the
            // ring has 40 points.
            int mr2 = (int)Math.Round(_R* Math.Sqrt(0.5));
            int[,] RC = new int[8 * mr2, 2];
            for (int x = -mr2; x < mr2; x++) {
                double y = Math.Sqrt(_R * _R - x * x); int iy = (int)Math.Round(y);
                RC[x + mr2, 0] = x; RC[x + mr2, 1] = iy;
                RC[x + 3 * mr2, 0] = iy; RC[x + 3 * mr2, 1] = -x;
                RC[x + 5 * mr2, 0] = -x; RC[x + 5 * mr2, 1] = -iy;
                RC[x + 7 * mr2, 0] = -iy; RC[x + 7 * mr2, 1] = x;
            }
            List<MarkerInPic> r = new List<MarkerInPic>();
            int nread = 0;
            m_ir = (int)Math.Round(_R);
            // The table covers offsets up to m_ir·100 (700 at m_ir = 7), beyond the largest window
            // radius the scale loop reaches (164).
            InitATan2(m_ir, 100);
            _mstat s = new _mstat();
            double[] w = new double[LMDIR];
            // Using R(R+1) instead of R² also admits pixels just outside the exact circle: 56
            // instead of 49 for R = 7.
            int R2 = m_ir * (m_ir + 1);
            for (int ix = m_ir; ix < m_NX - m_ir; ix++) {
                LogWin.SetProgressAndStatus(ix, m_NX, "Search Markers");
                for (int iy = m_ir; iy < m_NY - m_ir; iy++) {
                    if (m_Amp[ix, iy] == 0) {
                        if (m_R != null) m_R[ix, iy] = 0;
                        continue;
                    }
                    bool frdet = false;
                    // Scales are in quarters: integer steps of ×3/2 give 3, 4, 6, 9, 13, 19, 28,
                    // 42, 63, 94. The first three are always tried; larger ones only after a
                    // marker was accepted at this pixel. The loop ends once the window would leave
                    // the grid.
                    for (int scl4 = 3; scl4 <= 100; scl4 = scl4 * 3 / 2) {
                        if (scl4 > 6 && !frdet) break;
                        int cR = scl4 * m_ir / 4;
                        if (ix - cR < 0 || ix + cR >= m_NX ||
                            iy - cR < 0 || iy + cR >= m_NY)
                            break;
                        int ringMax = 0;
                        s.Init();
                        // Each ring point is compared with its point-reflected partner and with
                        // the point at half its radius. A low score therefore means the
                        // neighbourhood looks alike after a half turn and along each ray from the
                        // centre.
                        for (int i = 0; i < 8 * mr2; i++) {
                            int rx = RC[i, 0] * scl4 / 4, ry = RC[i, 1] * scl4 / 4;
                            int a1 = m_Amp[ix + rx, iy + ry], a2 = m_Amp[ix + rx / 2, iy + ry / 2];
                            ringMax = Math.Max(ringMax, Math.Max(a1, a2));
                            s.Add(a1, m_Amp[ix - rx, iy - ry], a2);
                        }
                        // A 1/8 margin over the brightest ring sample (800 becomes 900) sets the
                        // cut-off for bright outliers excluded below.
                        ringMax += ringMax / 8;
                        double ringScore = s.Get();
                        min1 = Math.Min(ringScore, min1);
                        if (ringScore > 2.5) continue;
                        s.Init();
                        for (int dx = -m_ir; dx <= m_ir; dx++) {
                            for (int dy = -m_ir; dy <= m_ir; dy++) {
                                int r2 = dx * dx + dy * dy;
                                if (r2 <= R2) {
                                    double v1 = m_Amp[ix + scl4 * dx / 4, iy + scl4 * dy / 4];
                                    double v2 = m_Amp[ix - scl4 * dx / 4, iy - scl4 * dy / 4];
                                    double vc = m_Amp[ix + scl4 * dx / 8, iy + scl4 * dy / 8];
                                    // Pixels brighter than ringMax are left out; when only the
                                    // half-radius pixel is too bright, its centre term is dropped
                                    // through Add1.
                                    if (v1 <= ringMax && v2 <= ringMax) {
                                        if (vc <= ringMax) s.Add(v1, v2, vc);
                                        else s.Add1(v1, v2);
                                    }
                                }
                            }
                        }
                        double discScore = s.Get();
                        // When a score layer is attached, it gets 1e6 for a near-perfect ring,
                        // otherwise 1000 divided by the disc score, so larger means more
                        // marker-like.
                        if (m_R != null) m_R[ix, iy] = (float)(ringScore < 0.001 ? 1e6 : 1000 / discScore);
                        min2 = Math.Min(discScore, min2);
                        if (discScore > 1.2) continue;
                        // The mean of the accepted disc pixels is the background level that
                        // the direction histogram is measured against.
                        double background = s.GetAvg();
                        s.Init();
                        // w collects brightness above background per direction bin; opposite
                        // directions share a bin because the table spans half a turn.
                        for (int i = 0; i < LMDIR; w[i++] = 0) ;
                        int cR2 = cR * (cR + 1);
                        for (int dx = -cR; dx <= cR; dx++) {
                            for (int dy = -cR; dy <= cR; dy++) {
                                if (dx == 0 && dy == 0) continue;
                                int r2 = dx * dx + dy * dy;
                                if (r2 <= cR2) {
                                    double v = m_Amp[ix + dx, iy + dy];
                                    if (v < ringMax) w[m_atan2[dx + m_dtan, dy + m_dtan]] += v - background;
                                }
                            }
                        }
                        int beg, end;
                        // beg is where the running sum of above-mean deviations is lowest and end
                        // where it is highest, so the bins after beg up to end form the brighter
                        // sector.
                        GetBnd(w, out beg, out end);
                        int ln = Math.Abs(end - beg);
                        // The two arm edges must lie 21 to 107 bins apart, which is about 30 to
                        // 150 degrees with 128 bins per half turn.
                        if (ln < 21 || ln > 107) continue;
                        double av1 = 0, av2 = 0,
                            p2 = 0, p4 = 0;
                        int k1 = 0, k2 = 0;
                        double krim = 0;
                        for (int dx = -cR; dx <= cR; dx++) {
                            for (int dy = -cR; dy <= cR; dy++) {
                                if (dx == 0 && dy == 0) continue;
                                int r2 = dx * dx + dy * dy;
                                if (r2 > cR2) continue;
                                double v = m_Amp[ix + dx, iy + dy];
                                if (v > ringMax) continue;
                                double val = v - background;
                                int ngl = m_atan2[dx + m_dtan, dy + m_dtan];
                                // dtb and dte are wrapped bin distances counted from one bin
                                // before each edge. Pixels from one bin before to two bins after
                                // either edge are skipped as a guard band.
                                int dtb = (ngl - beg + 1) & 127, dte = (ngl - end + 1) & 127;
                                if (dtb < 4 || dte < 4) continue;
                                // The XOR selects the arc from beg up to end, wrapping past bin
                                // 127 when beg > end. Inside it, non-negative values feed the
                                // bright mean av2; outside it, negative values feed the dark mean
                                // av1. Any pixel on the wrong side of background counts into krim.
                                if ((beg < end) ^ (ngl > beg) ^ (ngl <= end))
                                    if (val >= 0) {
                                        av2 += val; p2 += val * val; k2++;
                                    } else krim++;
                                else if (val > 0) krim++;
                                else { av1 += val; p4 += val * val; k1++; }
                            }
                        }
                        if (k2 == 0 || k1 == 0) continue;
                        av2 /= k2;
                        // p2 and p4 become each side's standard deviation from sums and squares;
                        // Max(0, ...) stops rounding from giving a negative variance.
                        p2 = Math.Sqrt(Math.Max(0, p2 / k2 - av2 * av2));
                        av1 /= k1;
                        p4 = Math.Sqrt(Math.Max(0, p4 / k1 - av1 * av1));
                        // darkRatio is the ratio of dark-side to bright-side mean brightness;
                        // spreadRatio is the combined spread over the contrast.
                        double darkRatio = (av1 + background) / (av2 + background);
                        double spreadRatio = (p4 + p2) / (av2 - av1);
                        // centerWeight runs from 0.2 at the grid centre to about 1.2 at the edge
                        // of the longer side. For example, ix = 0 with NX = NY = 1000 gives 1.2.
                        // It affects only ranking, through cval.
                        double centerWeight = _usecenter ? 0.2 + (double)Math.Max(Math.Abs(2 * ix - m_NX), Math.Abs(2 * iy - m_NY)) / Math.Max(m_NX, m_NY) : 1;
                        // The mismatch count is divided by 4·cR^1.5, about 74 at cR = 7, so rim <
                        // 0.3 there allows roughly 22 mismatched pixels.
                        double rim = krim / (4 * cR * Math.Sqrt(cR));
                        min3 = Math.Min(darkRatio, min3);
                        min4 = Math.Min(spreadRatio, min4);
                        min5 = Math.Min(rim, min5);
                        // rs is the marker score, lower being better, with spreadRatio and the
                        // disc score each scaled by its own threshold.
                        double rs = spreadRatio / 0.6 + discScore / 1.2;
                        
                        if (darkRatio >= 0.85 || rs >= 1.35 || rim >= 0.3) continue;
                        frdet = true;
                        MarkerInPic mrk = new MarkerInPic() {
                            ix = ix, iy = iy, da = beg, db = end,
                            val = rs, val1 = ringScore, val2 = discScore, val3 = darkRatio, val4 = spreadRatio, val5 = rim, cval = rs * centerWeight,
                            rad = cR, alim = (int)background
                        };
                        bool isNew = true;
                        // A candidate whose Dist2 to an earlier one is below 9R² (441 at R = 7) is
                        // merged with it. Whichever has the smaller cval stays, and the list does
                        // not grow.
                        double minDist2 = _R * _R * 3 * 3;
                        for (int km = 0; km < nread; km++) {
                            MarkerInPic mm = r[km];
                            if (mm.Dist2(ref mrk) < minDist2) {
                                if (r[km].cval > rs * centerWeight) r[km] = mrk;
                                isNew = false; break;
                            }
                        }
                        if (!isNew) continue;
                        r.Add(mrk);
                        nread++;

                    }
                    
                }
            }
            LogWin.Default.LogMaint.WriteLine("Search Markers pres={0}: Ready!", nread);
            LogWin.Default.Log.WriteLine("Min Limits: {0}, {1}, {2}, {3}, {4}", min1, min2, min3, min4, min5);
            // Ascending cval puts the best candidates first, so the kept range holds the lowest
            // scores.
            r.Sort((a, b) => { return a.cval.CompareTo(b.cval); });
            if (nread > _maxNMarkers) r = r.GetRange(0, _maxNMarkers);
            foreach (MarkerInPic mp in r) LogWin.Default.Log.WriteLine(mp.ToString());
            ((IProgress)LogWin.Default).SetProgress(0); ((IProgress)LogWin.Default).SetText("Ready");
            return r.ToArray();
        }
        // arctan2
        int[,] m_atan2;
        int m_ir;
        int m_dtan;
        /// <summary>
        /// Fills a lookup table of angles in 1/128 half turns; entries on either axis are left at 0.
        /// </summary>
        void InitATan2(int ir, int maxScale) {
            // Offsets from -m_dtan to m_dtan are shifted by m_dtan into the array. Atan2 over pi
            // times 128 maps a half turn onto 128 bins, and the modulo with correction folds
            // opposite directions together: (1,1) and (-1,-1) both give 32.
            m_dtan = ir * maxScale;
            int wdt = 2 * m_dtan + 1;
            m_atan2 = new int[wdt, wdt];
            for (int mr = -m_dtan; mr <= m_dtan; mr++) {
                for (int mc = -m_dtan; mc <= m_dtan; mc++) {
                    if (mr == 0 || mc == 0) continue;
                    int lmr = (int)Math.Round((Math.Atan2(mc, mr) / Math.PI * LMDIR)) % LMDIR;
                    if (lmr < 0) lmr += LMDIR;
                    m_atan2[mr + m_dtan, mc + m_dtan] = lmr;
                }
            }
        }
        
        /// <summary>
        /// Builds a pad on the same grid with copies of bUserMask and A and a new bTarget mask.
        /// Each marker is drawn there as a circle of radius 32 plus two lines through its centre
        /// along the edge directions. m_R refers to the new R layer only while this method runs.
        /// </summary>
        public RSPadM GenMrkLayers(MarkerInPic [] _foundmarkers, string _savebmp) {
            if (m_RSP == null) return null;
            RSPadM r = new RSPadM(m_RSP.Grid);
            r.AddBedB("bUserMask", m_RSP.GetBedBitMask("bUserMask"));
            r.AddBedA("A", m_RSP.GetBedArray("A"));
            BitMask b = r.AddBedB("bTarget");
            m_R = r.AddBedF("R");
            foreach (MarkerInPic m in _foundmarkers) {
                int ix = m.ix, iy = m.iy;
                // da and db are in the same 128-steps-per-half-turn units, so multiplying by
                // pi/LMDIR gives radians.
                double d1 = m.da* Math.PI / LMDIR, d2 = m.db * Math.PI / LMDIR;
                int mr = 32;
                for (double v = 0; v < 2 * Math.PI; v += 0.03) VSet(b, ix, iy, mr, v);
                for (int rr = -mr; rr <= mr; rr++) {
                    VSet(b, ix, iy, rr, d1);
                    VSet(b, ix, iy, rr, d2);
                }
            }
            if (_savebmp != null) {
                using (Bitmap bmp = new Bitmap(m_NX, m_NY, PixelFormat.Format24bppRgb)) {
                    for (int ix = 0; ix < m_NX; ix++)
                        for (int iy = 0; iy < m_NY; iy++) {
                            int s = m_Amp[ix, iy];
                            bool m=b[ix, iy];
                            // Brightness goes through a square root: 10000 gives about 181, and
                            // 20000 or more saturates at 255. Marker pixels are red, and rows are
                            // flipped so iy = 0 is the bottom image row.
                            s = Math.Min((int)Math.Sqrt(Math.Max(s, 0) * 3.2768), 255);
                            Color cl = m ? Color.Red : Color.FromArgb(s, s, s);
                            bmp.SetPixel(ix, m_NY - 1 - iy, cl);
                        }
                    Console.WriteLine("Svaing {0}",_savebmp);
                    bmp.Save(_savebmp, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            m_R = null;
            return r;    
        }
        /// <summary>
        /// Marks the pixel at polar offset (R, v) from the centre; a negative R lands on the
        /// opposite side, so one loop draws a full line.
        /// </summary>
        private void VSet(BitMask mmask, int ix, int iy, int R, double v) {
            int r = (int)Math.Round(R * Math.Cos(v));
            int j = (int)Math.Round(R * Math.Sin(v));
            if (InPic(ix + r, iy + j)) mmask.SetBit(ix + r, iy + j);
        }
        bool InPic(int x, int y) { return x >= 0 && x < m_NX && y >= 0 && y < m_NY; }
        private MemF m_R;
        

        /// <summary>
        /// Zero bins are skipped for both the mean and the running sum, so empty directions do not
        /// move the edges. When every bin is zero, both bounds stay 0 and the caller rejects the
        /// span.
        /// </summary>
        private static void GetBnd(double[] arr, out int a, out int b) {
            int n = arr.Length;
            int nn = 0; double sx = 0;
            foreach (double x in arr) {
                    if (x != 0.0) { nn++; sx += x; }
            }
            if (nn != 0) sx /= nn;
            a = b = 0; double sm = 0, sM = 0, s = 0;
            for (int i = 0; i < n; i++) { double x = arr[i]; if (x != 0.0) s += x - sx; else continue; if (s < sm) { sm = s; a = i; } if (s > sM) { sM = s; b = i; } }
        }
        class _mstat {
            double m_s1, m_s2, m_ssym, m_sscl; int m_np;
            internal void Init() { m_s1 = m_s2 = m_ssym = m_sscl = 0; m_np = 0; }
            /// <summary>
            /// Add accumulates the sample, its square, and its squared differences to the reflected
            /// and the half-radius samples; Add1 omits the last.
            /// </summary>
            internal void Add(double _m, double _ms, double _mc) { m_s1 += _m; m_s2 += _m * _m; m_ssym += (_m - _ms) * (_m - _ms); m_sscl += (_m - _mc) * (_m - _mc); m_np++; }
            internal void Add1(double _m, double _ms) { m_s1 += _m; m_s2 += _m * _m; m_ssym += (_m - _ms) * (_m - _ms); m_np++; }
            /// <summary>
            /// Get divides the summed squared differences, plus count times squared mean over 1024,
            /// by the squared deviations from the mean, floored at 1e-6 for flat regions. GetAvg
            /// gives 10000 when nothing was added.
            /// </summary>
            internal double Get() { double m2 = m_s1 * m_s1 / m_np; double s2 = Math.Max(m_s2 - m2, 1e-6); return (m_ssym + m_sscl + m2 / 1024) / s2; }
            internal double GetAvg() { return m_np == 0 ? 10000 : m_s1 / m_np; }
        }
    }
}
