using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using norlania.lib.math.geom;

namespace melvania.processing.markers.io
{
    /// <summary>
    /// .mrk marker files, text: a line "#units N" (um per file unit, 1 when missing), then one
    /// line per marker "Name X Y Z Type R Pan Mirror": coordinates and radius in file units, type
    /// by name, the scan angles of the marker centre in 2^28 units per turn (mirror below half a
    /// turn: front face, above: back face, 0: not known).
    /// </summary>
    public static class MarkerIO
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Markers of fn in um; units > 0 overrides the unit the file states.
        /// </summary>
        public static List<MarkerAA> Load(string fn, int units)
        {
            List<MarkerAA> res = new List<MarkerAA>();
            double k = 1;
            foreach (string line in File.ReadAllLines(fn))
            {
                string[] w = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0].StartsWith("#"))
                {
                    if (w[0] == "#units" && w.Length > 1) k = double.Parse(w[1], IC);
                    continue;
                }
                if (units > 0) k = units;
                MarkerAA m = new MarkerAA(w[0], D(w, 1) * k, D(w, 2) * k, D(w, 3) * k, MarkerType.Empty);
                if (w.Length > 4) Enum.TryParse(w[4], out m.Type);
                m.p1 = D(w, 5) * k;
                m.PointSph = new VD3(D(w, 6), D(w, 7), m.Point3D.Length());
                res.Add(m);
            }
            return res;
        }

        static double D(string[] w, int i)
        {
            return w.Length > i ? double.Parse(w[i], IC) : 0;
        }

        public static void Save(List<MarkerAA> markers, string fn, int units, object extra)
        {
            if (units <= 0) units = 1;
            using (StreamWriter sw = new StreamWriter(fn))
            {
                sw.WriteLine("#units " + units);
                foreach (MarkerAA m in markers)
                    sw.WriteLine(string.Format(IC, "{0} {1:R} {2:R} {3:R} {4} {5:R} {6:R} {7:R}", m.Name, m.Point3D.X / units,
                        m.Point3D.Y / units, m.Point3D.Z / units, m.Type, m.p1 / units, m.PointSph.X, m.PointSph.Y));
            }
        }

        /// <summary>
        /// Writes the markers of baseFn to outFn in its unit, with the positions of the markers of
        /// the same name in res; with addNew, the markers of res that baseFn lacks are added.
        /// </summary>
        public static void UpdateMrkFile(string baseFn, List<MarkerAA> res, string outFn, bool addNew)
        {
            int units = 1;
            foreach (string line in File.ReadAllLines(baseFn))
                if (line.StartsWith("#units ")) units = (int)double.Parse(line.Substring(7), IC);
            List<MarkerAA> bm = Load(baseFn, 0);
            foreach (MarkerAA m in res)
            {
                MarkerAA b = bm.Find((x) => { return x.Name == m.Name; });
                if (b != null) b.Point3D = m.Point3D;
                else if (addNew) bm.Add(m);
            }
            Save(bm, outFn, units, null);
        }
    }
}
