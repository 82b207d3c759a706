/*
 * Maps between cells of a scan grid and 3D points through a ray deflector, in both directions.
 * GetPoint turns a cell into scan units, reads its distance from the pad's "D" bed array and has
 * the deflector build the point. FindPoint projects a point back, tries both deflector branches
 * and returns the grid cell of the branch that lands inside, preferring the one with more room to
 * a band edge.
 */
using melvania.CorrLib;
using melvania.lib.Interfaces;
using melvania.processing.mflib.common;
using melvania.processing.mflib.readc3d;
using melvania.processing.mflib.resolve;
using norlania.lib.math;
using norlania.lib.math.geom;
using System;

namespace melvania.processing.mflib
{
	public class LScene
	{
		private IRayDeflector m_defl;

		private RSPadCS m_rsp;

		private ScanRect m_cs;

		private int NX;

		private int NY;

		public LScene(RSPadCS _rsp, IRayDeflector _defl)
		{
			this.m_defl = _defl;
			this.m_rsp = _rsp;
			this.m_cs = this.m_rsp.CS;
			this.NX = _rsp.RSP.NX;
			this.NY = _rsp.RSP.NY;
		}

		public VD3 GetPoint(int _x, int _y)
		{
			int fx;
			int fy;
			ScanRect.GetUVUnit(this.m_cs.ScanRectData, _x, _y, out fx, out fy);
			int dist = ((MemX<int>)this.m_rsp.RSP.GetBedArray("D"))[_x, _y];
			return this.m_defl.GetPointByFS(fx, fy, dist);
		}

		public bool FindPoint(ref VD3 _pt, out double _x, out double _y)
		{
			_x = (_y = 0.0);
			VD3 uv = default(VD3);
			this.m_defl.ToProj(ref _pt, ref uv);
			double u1;
			double v1;
			double d1;
			// Both branches of the deflector are solved; a point can map back on either, and only
			// results that succeed and fall inside the grid compete below.
			bool good1 = this.m_defl.BackCalc(true, uv.X, uv.Y, uv.Z, out u1, out v1, out d1);
			double u2;
			double v2;
			double d2;
			bool good2 = this.m_defl.BackCalc(false, uv.X, uv.Y, uv.Z, out u2, out v2, out d2);
			if (good1 && good2)
			{
				double x1;
				double y1;
				bool inside1 = ScanRect.GetXYFUnit(this.m_cs.ScanRectData, (int)u1, (int)v1, out x1, out y1);
				double x2;
				double y2;
				bool inside2 = ScanRect.GetXYFUnit(this.m_cs.ScanRectData, (int)u2, (int)v2, out x2, out y2);
				if (inside1 && inside2)
				{
					// The grid is taken as two bands, [0, half] and [right, NX]; a margin is the
					// distance to the nearest edge of whichever band holds x. Example NX=116:
					// half=50, right=66; x1=10 gives 10, x2=80 gives 14, so branch 2 wins.
					int half = (this.NX - 16) / 2;
					int right = this.NX - half;
					double margin1 = Math.Max(Math.Min(x1, half - x1), Math.Min(x1 - right, this.NX - x1));
					double margin2 = Math.Max(Math.Min(x2, half - x2), Math.Min(x2 - right, this.NX - x2));
					// On a tie branch 2 is kept; coordinates are truncated to whole cells before
					// return.
					if (margin1 > margin2)
					{
						inside2 = false;
					}
					else
					{
						inside1 = false;
					}
				}
				if (inside1)
				{
					_x = (int)x1;
					_y = (int)y1;
					return true;
				}
				if (inside2)
				{
					_x = (int)x2;
					_y = (int)y2;
					return true;
				}
			}
			return false;
		}
	}
}
