/*
 * Sums the 3D positions and counts of the usable points of one area in a grid of cells spanning
 * its pan and mirror range. On close each filled cell becomes a mean vertex, and the part goes to
 * the shared MFCreateMesh. SetProcessor raises that mesh's Parts count, so the mesh writes once
 * every part has arrived. CreateInterpolator ignores its resolutions and returns this step itself.
 */
using System;
using System.Collections.Generic;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// The mesh of one area: points are averaged in cells of res angle units (pan x mirror), and
    /// each square of four filled neighbour cells gives two triangles.
    /// </summary>
    public class MFCreatePartMesh : MFProcessResolvedPoints
    {
        const double T = 268435456.0;
        SphericalArea m_area;
        double m_res;
        RayInfoEx m_conf;
        MFCreateMesh m_mesh;
        int m_nx, m_ny;
        VD3[] m_sum;
        int[] m_cnt;

        public MFCreatePartMesh(SphericalArea area, double res, bool closed, RayInfoEx conf)
        {
            m_area = area;
            m_res = res;
            m_conf = conf;
            // The unsigned difference keeps the pan width positive when the area wraps past zero,
            // e.g. Left near a full turn and Right small.
            m_nx = (int)((uint)(area.Right.Units - area.Left.Units) / res) + 1;
            // The +1 keeps a cell for the top edge itself; e.g. a height of 1000 units with res
            // 100 gives 11 rows.
            m_ny = (int)((area.Top.Units - area.Bottom.Units) / res) + 1;
            m_sum = new VD3[m_nx * m_ny];
            m_cnt = new int[m_nx * m_ny];
        }

        public void SetProcessor(MFCreateMesh mesh)
        {
            m_mesh = mesh;
            mesh.Parts++;
        }

        public MFProcessResolvedPoints CreateInterpolator(SphericalResolution h, SphericalResolution v)
        {
            return this;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            MFResolvedPoint[] p = pts.Points;
            for (int i = 0; i < pts.LPts; i++)
            {
                if (!p[i].PointSet())
                    continue;
                // The unsigned cast puts pans left of Left far outside the grid, so the bounds
                // check below skips them.
                int x = (int)((uint)(p[i].AY - m_area.Left.Units) / m_res);
                // The mirror angle is first folded into the turn around T/2, as in MFCatchSphPic,
                // before its offset from Bottom is taken.
                int y = (int)((MyMath.RFraction(p[i].AX, T / 2, T) - m_area.Bottom.Units) / m_res);
                if (x < 0 || y < 0 || x >= m_nx || y >= m_ny)
                    continue;
                m_sum[y * m_nx + x] += m_conf.Deflector.GetPointByFS(p[i].AX, p[i].AY, p[i].Dist);
                m_cnt[y * m_nx + x]++;
            }
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
            // idx maps each cell to its vertex number, or -1 for an empty cell.
            int[] idx = new int[m_cnt.Length];
            List<VD3> verts = new List<VD3>();
            for (int k = 0; k < m_cnt.Length; k++)
            {
                idx[k] = m_cnt[k] == 0 ? -1 : verts.Count;
                if (m_cnt[k] > 0)
                    verts.Add(m_sum[k] * (1.0 / m_cnt[k]));
            }
            List<int[]> faces = new List<int[]>();
            for (int y = 0; y + 1 < m_ny; y++)
                for (int x = 0; x + 1 < m_nx; x++)
                {
                    int a = idx[y * m_nx + x], b = idx[y * m_nx + x + 1], c = idx[(y + 1) * m_nx + x], d = idx[(y + 1) * m_nx + x + 1];
                    if (a < 0 || b < 0 || c < 0 || d < 0)
                        continue;
                    // The square is split along a-d, from a cell to its upper-right neighbour; a
                    // square missing any corner leaves a hole.
                    faces.Add(new int[] { a, b, d });
                    faces.Add(new int[] { a, d, c });
                }
            // Without SetProcessor the part's vertices and faces are built and then dropped.
            if (m_mesh != null)
                m_mesh.AddPart(verts.ToArray(), faces);
        }
    }
}
