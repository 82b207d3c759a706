using System;

namespace norlania.lib.math
{
    /// <summary>
    /// A pan x mirror rectangle of scan angles; mirror 0 is the nadir, 180 the zenith, so areas
    /// below 180 degrees are seen by the front face and those above by the back face.
    /// </summary>
    public struct SphericalArea
    {
        public SphericalAngle Left, Right, Bottom, Top;

        public SphericalArea(SphericalAngle left, SphericalAngle right, SphericalAngle bottom, SphericalAngle top)
        {
            Left = left; Right = right; Bottom = bottom; Top = top;
        }

        public double Area
        {
            get { return ((double)Right.Units - Left.Units) * ((double)Top.Units - Bottom.Units); }
        }

        /// <summary>
        /// Shrinks this area to its common part with a; false when nothing is left.
        /// </summary>
        public bool IntersectWith(SphericalArea a)
        {
            Left.Units = Math.Max(Left.Units, a.Left.Units);
            Right.Units = Math.Min(Right.Units, a.Right.Units);
            Bottom.Units = Math.Max(Bottom.Units, a.Bottom.Units);
            Top.Units = Math.Min(Top.Units, a.Top.Units);
            return Left.Units < Right.Units && Bottom.Units < Top.Units;
        }

        /// <summary>
        /// Groups of four degrees: left, right, bottom, top.
        /// </summary>
        public static SphericalArea[] FromDegArray(params double[] lrbt)
        {
            SphericalAngle[] a = new SphericalAngle[lrbt.Length];
            for (int i = 0; i < a.Length; i++) a[i] = SphericalAngle.FromDeg(lrbt[i]);
            return FromAnglesArray(a);
        }

        public static SphericalArea[] FromAnglesArray(params SphericalAngle[] lrbt)
        {
            SphericalArea[] r = new SphericalArea[lrbt.Length / 4];
            for (int i = 0; i < r.Length; i++) r[i] = new SphericalArea(lrbt[4 * i], lrbt[4 * i + 1], lrbt[4 * i + 2], lrbt[4 * i + 3]);
            return r;
        }

        /// <summary>
        /// [0..1] pan span of the front-face areas, [2..3] of the back-face areas (equal ends when
        /// there are none), [4..5] mirror minimum and maximum; all in units.
        /// </summary>
        public static int[] BoundBox(SphericalArea[] areas)
        {
            int[] r = { int.MaxValue, int.MinValue, int.MaxValue, int.MinValue, int.MaxValue, int.MinValue };
            foreach (SphericalArea a in areas)
            {
                int k = ((double)a.Bottom.Units + a.Top.Units) / 2 < SphericalAngle.UnitsPerTurn / 2 ? 0 : 2;
                r[k] = Math.Min(r[k], a.Left.Units);
                r[k + 1] = Math.Max(r[k + 1], a.Right.Units);
                r[4] = Math.Min(r[4], a.Bottom.Units);
                r[5] = Math.Max(r[5], a.Top.Units);
            }
            for (int k = 0; k < 6; k += 2)
                if (r[k] > r[k + 1]) r[k] = r[k + 1] = 0;
            return r;
        }
    }
}
