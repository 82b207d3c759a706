using System;
using System.Collections.Generic;
using System.IO;
using norlania.lib.math.geom;
using melvania.processing.markers.io;

namespace melvania.processing.markers.align
{
    /// <summary>
    /// The markers of one .mrk file and the transform that moves them from the file's own
    /// coordinates to the common ones. Mode 0 keeps all markers, 1 those seen by the front face,
    /// 2 by the back face, 3 merges the two sightings of a marker seen by both faces (markers of
    /// unknown face are always kept). With basecs the file is taken to be in the base's
    /// coordinates already, so the first alignment keeps it in place.
    /// </summary>
    internal class FileInfo
    {
        const double HALFTURN = 134217728.0;
        public string Name;
        public List<MarkerAA> Markers = new List<MarkerAA>();
        public Dictionary<string, string> CorrNames = new Dictionary<string, string>();
        List<VD3> m_orig = new List<VD3>();
        Matr m_tr = new Matr();
        bool m_basecs;

        public FileInfo(string fn, int units, int mode, bool basecs)
        {
            Name = fn;
            m_basecs = basecs;
            List<MarkerAA> conj = new List<MarkerAA>();
            foreach (MarkerAA m in MarkerIO.Load(fn, units))
            {
                double v = m.PointSph.Y;
                bool front = v > 0 && v < HALFTURN, back = v > HALFTURN;
                if ((mode == 1 && back) || (mode == 2 && front)) continue;
                MarkerAA same = Markers.Find((x) => { return x.Name == m.Name; });
                if (mode == 3 && same != null)
                {
                    int k = conj.FindAll((x) => { return x.Name == m.Name; }).Count + 1;
                    same.Point3D = (same.Point3D * k + m.Point3D) * (1.0 / (k + 1));
                    conj.Add(m);
                    CorrNames[m.Name] = m.Name.Substring(m.Name.LastIndexOf('$') + 1) + "+" + k;
                    continue;
                }
                Markers.Add(m);
            }
            foreach (MarkerAA m in Markers) m_orig.Add(m.Point3D);
        }

        /// <summary>
        /// The reference markers of the run (the base file). AlignToBase takes them as its
        /// argument, so nothing is kept for a later run.
        /// </summary>
        public static void SetCBase(List<MarkerAA> cbase)
        {
        }

        /// <summary>
        /// Adds m (the file's coordinates to the new ones) to the transform; null leaves it.
        /// </summary>
        public void ApplyTrans(Matr m)
        {
            if (m == null) return;
            SetTrans(m * m_tr);
        }

        void SetTrans(Matr m)
        {
            m_tr = m;
            for (int i = 0; i < Markers.Count; i++) Markers[i].Point3D = m_tr.Apply(m_orig[i]);
        }

        /// <summary>
        /// Fits the file to the base positions of its markers (on the first pass to the reference
        /// when given, or to the base markers the files before it left), with at least three
        /// shared names; then, on the first pass, adds its markers to the base. Returns the largest
        /// marker shift, um.
        /// </summary>
        public double AlignToBase(List<MarkerInfo> bs, List<MarkerAA> refm, bool first)
        {
            List<VD3> dst = new List<VD3>(), src = new List<VD3>();
            for (int i = 0; i < Markers.Count; i++)
            {
                string nm = Markers[i].Name;
                if (first && refm != null)
                {
                    MarkerAA r = refm.Find((x) => { return x.Name == nm; });
                    if (r != null) { dst.Add(r.Point3D); src.Add(m_orig[i]); }
                }
                else
                {
                    MarkerInfo mi = bs.Find((x) => { return x.Name == nm; });
                    if (mi != null) { dst.Add(mi.GetBase()); src.Add(m_orig[i]); }
                }
            }
            double maxsh = 0;
            if (dst.Count >= 3 && !(first && m_basecs))
            {
                List<VD3> old = new List<VD3>();
                foreach (MarkerAA m in Markers) old.Add(m.Point3D);
                SetTrans(MarkersAlign.DoAlign(dst.ToArray(), src.ToArray(), false));
                for (int i = 0; i < Markers.Count; i++) maxsh = Math.Max(maxsh, old[i].Dist(Markers[i].Point3D));
            }
            if (first) AddToFreeBase(bs, refm, false);
            return maxsh;
        }

        /// <summary>
        /// Adds the markers the base lacks, at their current positions.
        /// </summary>
        public void AddToFreeBase(List<MarkerInfo> bs, List<MarkerAA> refm, bool improve)
        {
            foreach (MarkerAA m in Markers)
                if (bs.Find((x) => { return x.Name == m.Name; }) == null) bs.Add(new MarkerInfo(m.Name, m.Point3D));
        }

        public void AddToStat(List<MarkerInfo> bs)
        {
            foreach (MarkerAA m in Markers)
            {
                MarkerInfo mi = bs.Find((x) => { return x.Name == m.Name; });
                if (mi == null)
                {
                    mi = new MarkerInfo(m.Name, m.Point3D);
                    bs.Add(mi);
                }
                mi.Add(m.Point3D);
            }
        }

        public void SaveTrans()
        {
            m_tr.Save(Path.ChangeExtension(Name, "tra"));
        }
    }
}
