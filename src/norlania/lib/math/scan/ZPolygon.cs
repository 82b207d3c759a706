/*
 * Represents an area as a list of ScanRegion rectangles in angle space, each with left/right and
 * bottom/top bounds in degrees. It converts between that list, flat arrays of four numbers per
 * region, jagged arrays and the SphericalAreas text form. Factory methods build a front region and
 * a back copy whose bottom and top are negated and swapped, and ToSector and IsFullVolume
 * recognise those shapes again. ImproveAngles moves each region by whole turns of 360 so that the
 * set starts near a given position.
 */
using System;
using System.Collections.Generic;

namespace norlania.lib.math.scan
{
    public class ZPolygon
    {
        private List<ScanRegion> m_regs = new List<ScanRegion>();
        public ZPolygon() { }

        public void AddRegion(ScanRegion r)
        {
            m_regs.Add(r);
        }

        public void AddRegion(double _left, double _right, double _bottom, double _top)
        {
            m_regs.Add(new ScanRegion(_left, _right, _bottom, _top));
        }
        public int NRegions { get { return m_regs.Count; } }
        /// <summary>
        /// An index out of range returns null instead of throwing, so callers must check the
        /// result.
        /// </summary>
        public ScanRegion this[int n]
        {
            get
            {
                if (n >= 0 && n < NRegions)
                    return m_regs[n];
                else return null;
            }
        }

        /// <summary>
        /// Each width |Right - Left| is truncated to an int before summing, and overlapping regions
        /// count twice; for example, widths 90.7 and 45.5 give 90 + 45 = 135.
        /// </summary>
        public int Sector()
        {
            int res = 0;
            for (int i = 0; i < NRegions; i++)
                res += (int)Math.Abs(this[i].Right - this[i].Left);
            return res;
        }

        public double[][] ToDoubleArray()
        {
            var res = new double[NRegions][];
            for (int i = 0; i < NRegions; i++)
            {
                var m = m_regs[i];
                res[i] = new double[] { m.Left, m.Right, m.Bottom, m.Top };
            }
            return res;
        }

        /// <summary>
        /// The layout is {L,R,B,T, L,R,B,T, ...}, which FromArray reads back.
        /// </summary>
        public double[] ToArray()
        {
            var res = new double[NRegions * 4];
            for (int i = 0; i < NRegions; i++)
            {
                var m = m_regs[i];
                res[i * 4] = m.Left;
                res[i * 4 + 1] = m.Right;
                res[i * 4 + 2] = m.Bottom;
                res[i * 4 + 3] = m.Top;
            }
            return res;
        }

        public override string ToString()
        {
            return SphericalAreas.ToString(ToDoubleArray(), "F3");
        }

        public static ZPolygon Parse(string _str)
        {
            var arr = SphericalAreas.Parse(_str);
            return FromDoubleArray(arr);
        }

        /// <summary>
        /// Each row must hold at least four values; any values beyond the fourth are ignored.
        /// </summary>
        public static ZPolygon FromDoubleArray(double[][] _arr)
        {
            var res = new ZPolygon();
            foreach (var m in _arr)
                res.AddRegion(m[0], m[1], m[2], m[3]);
            return res;
        }

        /// <summary>
        /// Angle from -45 to 225
        /// </summary>
        public static double LowAngle = 45;

        /// <summary>
        /// Left = left - 360*n
        /// Right = right - 360*n
        /// Bottom >= LowAngle
        /// Top <= 180
        /// </summary>
        [JetBrains.Annotations.NotNull]
        public static ZPolygon FromLeftRight(double left, double right)
        {
            // Gives a front and back pair; for example, left 0 and right 90 give {0,90,45,180} and
            // {0,90,-180,-45} with the default LowAngle.
            return From2DSector(left, right, LowAngle, 180, true, true);
        }

        /// <summary>
        /// Left = left - 360*n
        /// Right = right - 360*n
        /// </summary>
        [JetBrains.Annotations.NotNull]
        public static ZPolygon From2DSector(double left, double right, double bottom, double top, bool _front, bool _back)
        {
            // A front region keeps bottom..top, while a back region uses -top..-bottom, so its
            // bounds stay in ascending order.
            double[] arr;
            if (_front)
            {
                if (_back)
                    arr = new[] { left, right, bottom, top, left, right, -top, -bottom };
                else
                    arr = new[] { left, right, bottom, top };
            }
            else arr = new[] { left, right, -top, -bottom };
            return FromArray(arr);
        }

        /// <summary>
        /// createsa from {left,right,bottom,top,...} array
        /// </summary>
        [JetBrains.Annotations.NotNull]
        public static ZPolygon FromArray([JetBrains.Annotations.NotNull]double[] arr)
        {
            var res = new ZPolygon();
            // Integer division drops any trailing values that do not fill a full group of four.
            for (int i = 0; i < arr.Length / 4; i++)
                res.AddRegion(arr[4 * i], arr[4 * i + 1], arr[4 * i + 2], arr[4 * i + 3]);
            return res;
        }

        [JetBrains.Annotations.NotNull]
        public static ZPolygon FromFullVolume()
        {
            // Both the front and back regions span 0 to 185.
            return From2DSector(0, 185, LowAngle, 180, true, true);
        }

        [JetBrains.Annotations.NotNull]
        public static ZPolygon FromFullVolume(double _bottom, double _top)
        {
            return From2DSector(0, 185, _bottom, _top, true, true);
        }

        /// <summary>
        /// Counts as full volume only for exactly two regions whose left edges are within 0.1 of 0
        /// and right edges within 0.1 of 185; the first region's bottom and top are reported but
        /// not checked.
        /// </summary>
        public static bool IsFullVolume([JetBrains.Annotations.NotNull]double[] _reg, out double _bottom, out double _top)
        {
            _bottom = _reg[2];
            _top = _reg[3];
            if (_reg.Length != 2 * 4)
                return false;
            if (Math.Abs(_reg[0]) > 0.1 || Math.Abs(_reg[4]) > 0.1)
                return false;
            if (Math.Abs(_reg[1] - 185) > 0.1 || Math.Abs(_reg[5] - 185) > 0.1)
                return false;
            return true;
        }

        /// <summary>
        /// A single region with bottom + top below zero is read as a back sector and mapped back;
        /// for example, {0,90,-180,-45} gives {0,90,45,180} with _back set. Two regions must share
        /// left and right and mirror their vertical bounds within 0.1. Otherwise the result is
        /// null, with both flags already set for the two-region case.
        /// </summary>
        public static double[] ToSector([JetBrains.Annotations.NotNull]double[] _reg, out bool _front, out bool _back )
        {
            _front = _back = false;
            if (_reg.Length == 4)
            {
                if (_reg[2] + _reg[3] < 0)
                {
                    _back = true;
                    return new[] { _reg[0], _reg[1], -_reg[3], -_reg[2] };
                }
                else _front = true;
            }
            else if (_reg.Length == 8)
            {
                _front = _back = true;
                if (Math.Abs(_reg[0] - _reg[4]) > 0.1 || Math.Abs(_reg[1] - _reg[5])> 0.1)
                    return null;
                if (Math.Abs(_reg[2] + _reg[7])> 0.1 || Math.Abs(_reg[3] + _reg[6])>0.1)
                    return null;
            }
            else
                return null;
            return new[] { _reg[0], _reg[1], _reg[2], _reg[3] };
        }

        /// <summary>
        /// Returns the distance from a to the nearest multiple of 360; for example, 350 gives 10
        /// and 725 gives 5.
        /// </summary>
        private static double dist360(double a)
        {
            return Math.Abs(a - Math.Round(a / 360) * 360);
        }

        /// <summary>
        /// Each entry marks a region start (dir +1) or end (dir -1) for the sweep in ImproveAngles.
        /// </summary>
        private struct sside : IComparable<sside>
        {
            internal double val;
            internal int dir;

            public int CompareTo(sside arg)
            {
                // On equal values the comparison is negated so a start sorts before an end, which
                // keeps the count above zero where two regions just touch.
                if (val != arg.val)
                    return val.CompareTo(arg.val);
                else return -(dir.CompareTo(arg.dir));
            }
        }

        /// <summary>
        /// Each region in turn serves as the anchor. Its left edge is moved by whole turns to the
        /// copy nearest curpos; for example, curpos 370 and left 10 give thl 370. Every region's
        /// left edge is then folded into [thl, thl+360) and the edges are swept. s0 sums the
        /// lengths where the count n is nonzero, and s1 sums the gaps reduced with dist360.
        /// </summary>
        public ZPolygon ImproveAngles(double curpos)
        {
            double mn = double.MaxValue, mndist = double.MaxValue;
            double la = 0;
            foreach (var vv in m_regs)
            {
                double thl = vv.Left;
                thl += Math.Round((curpos - thl) / 360) * 360;
                var ss = new List<sside>();
                foreach (var ss0 in m_regs)
                {
                    double ssl = ss0.Left; double ssr = ss0.Right;
                    double ssd = ssr - ssl;

                    ssl -= Math.Floor((ssl - thl) / 360) * 360;
                    ss.Add(new sside { val = ssl, dir = +1 });
                    ss.Add(new sside { val = ssl + ssd, dir = -1 });
                }
                ss.Sort();
                double x0 = ss[0].val;
                int n = 0;
                double s0 = 0;
                double s1 = Math.Abs(dist360(x0 - thl));
                foreach (var ss0 in ss)
                {
                    double x = ss0.val;
                    if (n == 0)
                        s1 += Math.Abs(dist360(x0 - x));
                    else
                        s0 += x - x0;
                    n += ss0.dir;
                    x0 = x;
                }
                if (x0 >= 360 * 8)
                    la -= 360 * Math.Floor(x0 / 360 - 7);

                // The anchor with the smallest s0 wins, and values within 0.001 of the best are
                // settled by the smaller s1.
                if (s0 + 0.001 < mn || (s0 - 0.001 < mn && s1 < mndist))
                {
                    mn = s0; mndist = s1;
                    la = thl;
                }
            }

            {
                var shifted = new List<ScanRegion>();
                foreach (var vv in m_regs)
                {
                    double ssl = vv.Left; double ssr = vv.Right;
                    double ssd = ssr - ssl;
                    // Each left edge is folded into [la, la+360) while its width and vertical
                    // bounds are kept.
                    ssl -= Math.Floor((ssl - la) / 360) * 360;
                    shifted.Add(new ScanRegion(ssl, ssl + ssd, vv.Bottom, vv.Top));
                }
                // The result is ordered by left edge, whatever the input order was.
                shifted.Sort((a, b) => { return a.Left.CompareTo(b.Left); });

                var res = new ZPolygon();
                foreach (var m in shifted)
                    res.AddRegion(m);
                return res;
            }
        }
   }
}
