using System;
using System.Globalization;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// Conversion between pixels of a spherical image (ScanRectData) and angles, in units of 2^28
    /// per turn or in degrees. The back half has its elevation negated, as scan regions give it.
    /// </summary>
    public class ScanRect
    {
        public const double Turn = 1 << 28;

        public ScanRectData ScanRectData = new ScanRectData();

        /// <summary>
        /// Reads the 11 comma-separated integers of SaveToString; null on bad text.
        /// </summary>
        public static ScanRect LoadFromString(string _s)
        {
            if (string.IsNullOrEmpty(_s))
                return null;
            string[] parts = _s.Split(',');
            if (parts.Length != 11)
                return null;
            int[] p = new int[11];
            for (int i = 0; i < 11; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p[i]))
                    return null;
            var res = new ScanRect();
            SetIntParams(res.ScanRectData, p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7], p[8], p[9], p[10]);
            return res;
        }

        public static void SetIntParams(ScanRectData _d, int _nkxq, int _nkyq, int _nkxa, int _nkxb, int _nkxc,
            int _nkx, int _nky, int _x0, int _xq0, int _y0, int _sign)
        {
            _d.NKXQ = _nkxq; _d.NKYQ = _nkyq; _d.NKXA = _nkxa; _d.NKXB = _nkxb; _d.NKXC = _nkxc;
            _d.NKX = _nkx; _d.NKY = _nky; _d.x0 = _x0; _d.xq0 = _xq0; _d.y0 = _y0; _d.sign = _sign;
        }

        private static void ToUnits(ScanRectData _d, double _x, double _y, out double _u, out double _v)
        {
            bool back = _x >= _d.NKXA;
            double cx = back ? _x - _d.NKXC : _x;
            _u = (back ? _d.xq0 : _d.x0) + _d.sign * cx * Turn / _d.NKX;
            _v = _d.y0 + _y * Turn / _d.NKY;
            if (back)
                _v = -_v;
        }

        private static double Wrap(double _a)
        {
            return _a - Math.Floor(_a / Turn) * Turn;
        }

        /// <summary>
        /// Pixel of the given half for the angles in units; false when it lies outside that half.
        /// </summary>
        private static bool ToPixel(ScanRectData _d, double _u, double _v, bool _back, out double _x, out double _y, bool _round = false)
        {
            double cx = Wrap(_d.sign * (_u - (_back ? _d.xq0 : _d.x0))) * _d.NKX / Turn;
            _y = Wrap((_back ? -_v : _v) - _d.y0) * _d.NKY / Turn;
            if (_round)
            {
                cx = Math.Round(cx);
                _y = Math.Round(_y);
            }
            _x = _back ? _d.NKXC + cx : cx;
            return _y < _d.NKYQ && cx < (_back ? _d.NKXB : _d.NKXA);
        }

        /// <summary>
        /// Pixel for angles in units, front half first; false when outside both halves.
        /// </summary>
        private static bool ToPixel(ScanRectData _d, double _u, double _v, out double _x, out double _y, bool _round = false)
        {
            if (ToPixel(_d, _u, _v, false, out _x, out _y, _round))
                return true;
            double bx, by;
            if (!ToPixel(_d, _u, _v, true, out bx, out by, _round))
                return false;
            _x = bx;
            _y = by;
            return true;
        }

        /// <summary>
        /// Angles of a pixel in the order GetPointByFS takes them: mirror (ax), then pan (ay).
        /// </summary>
        public static void GetUVUnit(ScanRectData _d, double _x, double _y, out int _ax, out int _ay)
        {
            double u, v;
            ToUnits(_d, _x, _y, out u, out v);
            _ax = (int)Math.Round(v);
            _ay = (int)Math.Round(u);
        }

        public static bool GetXYFUnit(ScanRectData _d, int _u, int _v, out double _x, out double _y)
        {
            return ToPixel(_d, _u, _v, out _x, out _y);
        }

        public static void GetUVDeg(ScanRectData _d, int _x, int _y, ref double _u, ref double _v)
        {
            double u, v;
            ToUnits(_d, _x, _y, out u, out v);
            _u = u * 360 / Turn;
            _v = v * 360 / Turn;
        }

        public static bool GetXYDeg(ScanRectData _d, double _u, double _v, ref int _x, ref int _y)
        {
            double x, y;
            bool inside = ToPixel(_d, _u * Turn / 360, _v * Turn / 360, out x, out y, true);
            _x = (int)Math.Round(x);
            _y = (int)Math.Round(y);
            return inside;
        }

        /// <summary>
        /// Pixel rectangles {x1, y1, x2, y2} as {left, right, bottom, top} in degrees; ordered by
        /// size when _order is set, else in the order of the corners.
        /// </summary>
        public static double[][] RegionsToDegrees(ScanRectData _d, int[][] _rects, bool _order)
        {
            var res = new double[_rects.Length][];
            for (int i = 0; i < _rects.Length; i++)
            {
                int[] r = _rects[i];
                double u1 = 0, v1 = 0, u2 = 0, v2 = 0;
                GetUVDeg(_d, r[0], r[1], ref u1, ref v1);
                GetUVDeg(_d, r[2], r[3], ref u2, ref v2);
                res[i] = _order
                    ? new[] { Math.Min(u1, u2), Math.Max(u1, u2), Math.Min(v1, v2), Math.Max(v1, v2) }
                    : new[] { u1, u2, v1, v2 };
            }
            return res;
        }
    }
}
