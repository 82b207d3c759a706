/*
 * Combines several marker files into one averaged marker set, optionally pinned to a reference
 * marker file. Each scan is first seeded into the combined list m_base. Then AlignToBase runs on
 * every file, alternating with ReBase, which rebuilds each combined marker's average, until the
 * largest shift is small. With a reference file, FindTrans fits the averages onto the reference
 * markers and the fit moves every scan before saving. SaveStat writes per-marker and per-scan
 * residuals and fills the error array returned by Process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using norlania.lib.math;
using norlania.lib.math.geom;
using melvania.processing.markers.io;

namespace melvania.processing.markers.align {
    public class MarkerFilesAlign  {
        /// <summary>
        /// Combined markers, one per marker name across the scans; ReBase rebuilds their averages
        /// after every alignment pass.
        /// </summary>
        List<MarkerInfo> m_base;
        List<FileInfo> m_files;
        bool m_usebase = false;
        string m_outmrk=null;
        string m_outcsv = null;
        bool m_outtrans = false;
        int m_units;
        List<string> m_fnames;
        bool m_bcs=false;
        bool m_free=false;
        bool m_improve=false;
        bool m_updbase=false;
        int m_mode = 0;
        /// <summary>
        /// Markers of the reference file, or null when none is used; it is passed to every
        /// alignment and statistics call.
        /// </summary>
        List<MarkerAA> m_mbase;
        /// <summary>
        /// The first character of each key is dropped, and an argument may follow the first colon;
        /// for example "-outcsv:stat.csv" gives key outcsv and argument stat.csv. Keys match
        /// case-insensitively and unknown keys are ignored. Of mergeconj, front and back, the last
        /// one given sets m_mode.
        /// </summary>
        public MarkerFilesAlign(List<string> _files, List<string> _keys) {
            m_fnames = _files;
            foreach (string key in _keys) {
                string lkey = key.Substring(1); 
                int colon = key.IndexOf(':');
                string arg = "";
                if (colon >= 0) { arg = key.Substring(colon + 1); lkey = key.Substring(1, colon - 1); }
                switch (lkey.ToLower()) {
                    case "base": m_usebase = true; break;
                    case "basecs": m_bcs = true; break;
                    case "units": m_units = DistUnits.GetUnit(arg,1000); break;
                    case "outmrk": m_outmrk = arg; break;
                    case "outcsv": m_outcsv = arg; break;
                    case "outtrans": m_outtrans = true; break;
                    case "free": m_free = true; break;
                    case "improve": m_improve = true; break;
                    case "mergeconj": m_mode = 3; break;
                    case "front": m_mode = 1; break;
                    case "back": m_mode = 2; break;
                    case "updbase": m_updbase = true; break;
                }
            }
        }
        public void AddFile(string s) { m_fnames.Add(s); }
        public void Process(out double[] err) {
            err = new double[4];
            string baseFile = null;
            m_files = new List<FileInfo>();
            foreach (string fp in m_fnames) {
                // With the base option the first path becomes the reference file and is not
                // aligned itself; every other path becomes a scan.
                if (m_usebase && baseFile==null) {
                    baseFile = fp;
                } else {
                    FileInfo file = new FileInfo(fp, m_units, m_mode, m_bcs );
                    // In improve mode, a transform saved beside the scan with extension .tra is
                    // applied before alignment, when that file exists.
                    if (m_improve) {
                        string f = Path.ChangeExtension(fp, "tra");
                        if (File.Exists(f)) file.ApplyTrans(Matr.LoadMatr(f));
                    }
                    m_files.Add(file);
                }
            }
            if (baseFile != null) {
                FileInfo baseInfo = new FileInfo(baseFile, m_units, m_mode, m_bcs);
                m_mbase = baseInfo.Markers;
                // SetCBase is static, so the reference markers are shared by all FileInfo
                // instances; it must run before the alignment calls below.
                FileInfo.SetCBase(m_mbase);
            } else m_usebase = false;
            m_base = new List<MarkerInfo>();
            foreach (FileInfo fi in m_files) {
                // In free or improve mode each scan is added to the combined list directly;
                // otherwise it is aligned with the initial flag set to true.
                if (m_improve || m_free) fi.AddToFreeBase(m_base, m_mbase, m_improve);
                else fi.AlignToBase(m_base, m_mbase, true);
            }
            ReBase();
            double bestmax = double.MaxValue;
            // ki counts passes that fail to beat the best maximum shift, and it is reset on every
            // improvement. The loop stops once the largest shift is under 10 (printed in
            // micrometres), or after six such passes in a row. For example, shifts 40, 25, 30, 28,
            // 26, 27, 29, 31 stop after 31.
            for (int ki = 0; ; ) {
                double maxsh = 0;
                foreach (FileInfo f in m_files) {
                    double shift = f.AlignToBase(m_base, m_mbase, false);
                    if (shift>maxsh) maxsh=shift;
                }
                Console.WriteLine("Max Shift: {0:F0} um", maxsh);
                ReBase();
                if (maxsh < 10) break;
                if (maxsh < bestmax) { bestmax = maxsh; ki = 0; }
                else if (++ki > 5) break;
            }


            List<MarkerAA> res = MarkerInfo.GetAvgMarkers(m_base);
            if (baseFile != null) {
                // The averages are fitted onto the reference markers by name. The same transform
                // then moves every scan, and the averages are rebuilt from the moved scans.
                Matr trans = FindTrans(res, m_mbase, true);
                foreach (FileInfo f in m_files) f.ApplyTrans(trans);
                ReBase();
                res = MarkerInfo.GetAvgMarkers(m_base);
            }
            if (m_outmrk != null) {
                // With updbase the reference file is rewritten with the averaged markers into
                // outmrk; otherwise the averaged markers are saved alone in the chosen units.
                if (m_updbase && baseFile != null) MarkerIO.UpdateMrkFile(baseFile, res, m_outmrk, true);
                else MarkerIO.Save(res, m_outmrk, m_units, null);
            }
            if (m_outcsv != null) SaveStat(err);
            if (m_outtrans) foreach (FileInfo f in m_files) f.SaveTrans();
        }
        /// <summary>
        /// Writes one CSV row per combined marker, then a blank line and a per-scan table into the
        /// same CSV, plus a tab-separated summary in a .txt beside it. err[0] is the RMS deviation
        /// of scan markers from their averages and err[1] the largest per-scan RMS, both only over
        /// markers present in the reference. err[2] and err[3] are the RMS and the largest distance
        /// from averages to reference positions.
        /// </summary>
        void SaveStat(double[] err) {
            Console.WriteLine("Save stat: "+m_outcsv);
            StreamWriter swr = new StreamWriter(m_outcsv);
            string baseHead = m_usebase ? "XBase,YBase,ZBase,ErrBase," : "";
            string s = "Name,X,Y,Z,"+baseHead+"NMrk,Err";
            foreach (FileInfo f in m_files) s += "," + Path.GetFileNameWithoutExtension(f.Name) + ",";
            swr.WriteLine(s);
            int cnt = 0;
            int npts = 0;
            foreach (MarkerInfo mi in m_base) {
                VD3 v = mi.GetAverage();
                string baseVals = "";
                bool inBase = false;
                if (m_mbase != null) {
                    string nk = mi.Name;
                    MarkerAA mrkh = m_mbase.Find((x) => { return x.Name == nk; });
                    if (mrkh == null) baseVals = ",,,,";
                    else {
                        VD3 s1 = mrkh.Point3D;
                        double d1 = s1.Dist(v);
                        baseVals = string.Format("{0:F0},{1:F0},{2:F0},{3},", s1.X, s1.Y, s1.Z, InvDouble.toString(d1, "F2"));
                        err[2] += d1 * d1;
                        err[3] = Math.Max(err[3], d1);
                        cnt++;
                        inBase = true;
                    }
                }
                s = string.Format("{0},{1:F0},{2:F0},{3:F0},{4}{5},{6}", mi.Name, v.X, v.Y, v.Z, baseVals, mi.NMrk, InvDouble.toString(mi.GetErr(), "F2"));
                foreach (FileInfo f in m_files) {
                    int cp = 0; double sqs = 0;
                    // The label defaults to the text after the last '$' in the name, or the whole
                    // name if there is none. The scan's own CorrNames entry replaces it when
                    // present.
                    string label = mi.Name.Substring(mi.Name.LastIndexOf('$') + 1);
                    string fileLabel = Path.GetFileNameWithoutExtension(f.Name).Replace(' ', '_');
                    foreach (MarkerAA ma in f.Markers) if (ma.Name == mi.Name) { sqs += ma.Point3D.Dist2(v); if (f.CorrNames.ContainsKey(mi.Name)) label = f.CorrNames[mi.Name]; cp++; }
                    double si=0;
                    if (cp != 0) { si = Math.Sqrt(sqs / cp); s+=","+fileLabel+"$"+label+","+InvDouble.toString(si,"F2"); }
                    else s += ",,";
                    if (inBase) { npts += cp; err[0] += sqs; err[1] = Math.Max(si, err[1]); }
                }
                swr.WriteLine(s);
            }
            if (npts != 0) err[0] = Math.Sqrt(err[0] / npts);
            if (cnt!=0) err[2] = Math.Sqrt(err[2] / cnt);

            swr.WriteLine();
            StreamWriter swrTxt = new StreamWriter(Path.ChangeExtension(m_outcsv, "txt"));
            string head = "Scan,NPairs,Err";
            if (m_usebase) head += ",BMarkers,ErrBase";
            swr.WriteLine(head);
            foreach (FileInfo f in m_files) {
                string nn = Path.GetFileNameWithoutExtension(f.Name);
                int cnt1 = 0, cnt2 = 0;
                double er1 = 0;
                int cntBase = 0; double erBase = 0;
                foreach (MarkerAA ma in f.Markers) {
                    VD3 pt = ma.Point3D;
                    MarkerInfo mi1 = m_base.Find((x) => { return x.Name == ma.Name; });
                    // A marker seen by NMrk scans gives this scan NMrk - 1 pairs, and its squared
                    // distance is weighted by that count; a marker in 3 scans adds 2 pairs. cnt2
                    // counts markers shared with at least one other scan.
                    if (mi1 != null) { int ncg=mi1.NMrk-1; cnt1 += ncg; er1 += mi1.GetAverage().Dist2(pt)*ncg; if (ncg > 0) cnt2++; }
                    if (m_mbase != null) {
                        MarkerAA mb1 = m_mbase.Find((x) => { return x.Name == ma.Name; });
                        if (mb1!=null) { cntBase++; erBase += mb1.Point3D.Dist2(pt); }
                    }
                }
                if (cnt1 != 0) er1 = Math.Sqrt(er1 / cnt1);
                if (cntBase != 0) erBase = Math.Sqrt(erBase / cntBase);
                string baseStat = m_usebase ? string.Format(",{0},{1}",cntBase,InvDouble.toString(erBase,"F2")) : "";
                swr.WriteLine("{0},{1},{2}{3}", nn, cnt1, InvDouble.toString(er1, "F2"), baseStat);
                int inpts = m_usebase ? cntBase : cnt1;
                double erpts = m_usebase ? erBase : er1;
                // A scan with fewer than 3 usable markers is written with count 0 and error -1.
                // Usable markers are reference markers when a base is used, otherwise shared
                // markers.
                if ((m_usebase ? cntBase : cnt2) < 3) swrTxt.WriteLine("{0}\t0\t-1", nn); else swrTxt.WriteLine("{0}\t{1}\t{2:F3}", nn, inpts, erpts);
            }
            swr.Close();
            swrTxt.Close();
        }
        // результат найти mbase=mres*size+shift
        internal static Matr FindTrans(List<MarkerAA> _mres, List<MarkerAA> _mbase, bool _first) {
            // Pairs averaged and reference markers by name; fewer than 3 pairs give null instead
            // of a transform.
            List<VD3> dst = new List<VD3>();
            List<VD3> src = new List<VD3>();
            foreach (MarkerAA mr in _mres) {
                MarkerAA mb = _mbase.Find((x) => { return x.Name == mr.Name; });
                if (mb != null) { dst.Add(mb.Point3D); src.Add(mr.Point3D); }
            }
            if (src.Count < 3) return null;
            return MarkersAlign.DoAlign(dst.ToArray(), src.ToArray(), false);
        }

        /// <summary>
        /// Clears every combined marker's statistics and accumulates each scan's current positions.
        /// The new average then becomes the base position for the next AlignToBase.
        /// </summary>
        void ReBase() {
            foreach (MarkerInfo mi in m_base) mi.Reset();
            foreach (FileInfo fi in m_files) fi.AddToStat(m_base);
            foreach (MarkerInfo mi in m_base) mi.SetBase(mi.GetAverage());
        }
    }
}
