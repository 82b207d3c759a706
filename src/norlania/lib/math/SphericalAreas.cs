/*
 * Keeps rectangular scan regions in degrees and derives the pan intervals they cover. Init stores
 * the regions and merges their pan spans into sorted, non-overlapping segments. The static helpers
 * then measure these segments, widen and re-merge them, find the mirror range and total the padded
 * area. They also convert regions to and from a text form with separators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace norlania.lib.math
{
    /// <summary>
    /// Scan regions in degrees, each [left, right, bottom, top]: pan from left to right, mirror from bottom to top.
    /// </summary>
    public class SphericalAreas
    {
        public double[][] m_Areas;
        public List<double[]> m_PanSegs;

        public SphericalAreas()
        {
            m_Areas = new double[0][];
            m_PanSegs = new List<double[]>();
        }

        public void Init(double[][] areas)
        {
            m_Areas = areas;
            // Each region's pan ends are ordered first, so a region given right to left still
            // yields a valid segment; with a gap of 0, segments that touch are merged too.
            m_PanSegs = JoinSegments(areas.Select(a => new[] { Math.Min(a[0], a[1]), Math.Max(a[0], a[1]) }), 0);
        }

        public double[][] GetRectangles()
        {
            return m_Areas;
        }

        private static List<double[]> JoinSegments(IEnumerable<double[]> segs, double minGap)
        {
            var res = new List<double[]>();
            // Sorting by start lets each segment merge only with the last one kept: [0,10], [5,20]
            // and [25,30] with gap 0 give [0,20] and [25,30]; with gap 5 they give [0,30].
            foreach (var s in segs.OrderBy(s => s[0]))
            {
                if (res.Count > 0 && s[0] - res[res.Count - 1][1] <= minGap)
                    res[res.Count - 1][1] = Math.Max(res[res.Count - 1][1], s[1]);
                else
                    res.Add(new[] { s[0], s[1] });
            }
            return res;
        }

        public static double GetTotalPanAngle(List<double[]> segs)
        {
            if (segs.Count == 0)
                return 0;
            double p0, p1;
            GetPanRange(segs, out p0, out p1);
            // The span runs from the lowest start to the highest end and includes any gaps between
            // segments.
            return p1 - p0;
        }

        public static List<double[]> GetPanSegments(List<double[]> segs, double margin, double minGap, out bool qcomplex)
        {
            var res = JoinSegments(segs.Select(s => new[] { s[0] - margin, s[1] + margin }), minGap);
            // With margin 2, [0,20] and [25,30] become [-2,22] and [23,32]; the gap of 1 exceeds a
            // minGap of 0, so two segments remain and qcomplex is true.
            qcomplex = res.Count > 1;
            return res;
        }

        public static void GetPanRange(List<double[]> segs, out double p0, out double p1)
        {
            p0 = segs.Count == 0 ? 0 : segs.Min(s => s[0]);
            p1 = segs.Count == 0 ? 0 : segs.Max(s => s[1]);
        }

        public static int GetMirrorRange(double[][] areas, out double m0, out double m1)
        {
            m0 = areas.Length == 0 ? 0 : areas.Min(a => Math.Min(a[2], a[3]));
            m1 = areas.Length == 0 ? 0 : areas.Max(a => Math.Max(a[2], a[3]));
            // Bottom and top may be in either order; the result is 1 when there is more than one
            // region, else 0.
            return areas.Length > 1 ? 1 : 0;
        }

        public static double GetTotalArea(SphericalAreas a, double mirrMargin, double markerHalfAngle)
        {
            double res = 0;
            foreach (var r in a.m_Areas)
                res += (Math.Abs(r[1] - r[0]) + 2 * markerHalfAngle) * (Math.Abs(r[3] - r[2]) + 2 * mirrMargin);
            return res;
        }

        public static string ToString(double[][] a, string fmt)
        {
            return string.Join(";", a.SelectMany(r => r).Select(v => v.ToString(fmt, CultureInfo.InvariantCulture)));
        }

        public static double[][] Parse(string s)
        {
            var v = s.Split(new[] { ';', ':', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.Parse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            // Values are grouped by four and a trailing partial group is dropped, so
            // "0;10;20;30;5" yields one region.
            var res = new double[v.Length / 4][];
            for (int i = 0; i < res.Length; i++)
                res[i] = new[] { v[4 * i], v[4 * i + 1], v[4 * i + 2], v[4 * i + 3] };
            return res;
        }
    }
}
