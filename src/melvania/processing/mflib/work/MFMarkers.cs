/*
 * Gathers the lines of resolved points for one area, then crops them on close to the column range
 * that holds any set point and passes that grid to CheckMarkers4 to find markers. Process only
 * copies each line and widens the range, so DoClose must come after the last line. DoClose gives
 * each found marker the info's name. When saveRSP is set, it also keeps a MarkerDrawing with the
 * cropped amplitude image.
 */
using System;
using System.Collections.Generic;
using melvania.processing.mflib.common;
using norlania.lib.math;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Collects the lines of one area and looks for circular markers in them (CheckMarkers4).
    /// Lines are cut to the point range that holds data in any of them.
    /// </summary>
    public class MFMarkers : MFProcessResolvedPoints
    {
        RayInfoEx m_conf;
        MFMarkerInfo m_info;
        bool m_saveRSP;
        List<MFResolvedPoint[]> m_lines = new List<MFResolvedPoint[]>();
        /// <summary>
        /// These start inverted, so the first set point sets both. If no line ever has a set point,
        /// m_last &lt; m_first stays true and DoClose returns no markers.
        /// </summary>
        int m_first = int.MaxValue, m_last = -1;
        public MarkerAA[] Res;
        public MarkerDrawing MInfo;

        public MFMarkers(RayInfoEx conf, SphericalResolution h, SphericalResolution v, MFMarkerInfo info, bool saveRSP)
        {
            m_conf = conf;
            m_info = info;
            m_saveRSP = saveRSP;
        }

        public override void Process(MFResolvedPtsLine pts)
        {
            MFResolvedPoint[] p = new MFResolvedPoint[pts.LPts];
            // Only the LPts valid entries are copied, so each stored line is as long as its own
            // point count, and lines may differ in length.
            Array.Copy(pts.Points, p, pts.LPts);
            for (int i = 0; i < p.Length; i++)
                if (p[i].PointSet())
                {
                    m_first = Math.Min(m_first, i);
                    m_last = Math.Max(m_last, i);
                }
            m_lines.Add(p);
        }

        public override void Abort()
        {
        }

        public override void DoClose()
        {
            Res = new MarkerAA[0];
            if (m_last < m_first)
                return;
            int np = m_last - m_first + 1;
            List<MFResolvedPoint[]> lines = new List<MFResolvedPoint[]>();
            foreach (MFResolvedPoint[] l in m_lines)
            {
                MFResolvedPoint[] c = new MFResolvedPoint[np];
                // Each line is cropped to columns m_first..m_last. A short line is padded with
                // default points, and Math.Max makes a line ending before m_first copy nothing.
                // Example: m_first 3, m_last 7, np 5 and a line of length 5 copies 2 points.
                Array.Copy(l, m_first, c, 0, Math.Max(0, Math.Min(np, l.Length - m_first)));
                lines.Add(c);
            }
            Res = new CheckMarkers4(lines, lines.Count, np, m_conf.Deflector, m_info).FindBestMarkers();
            foreach (MarkerAA m in Res)
                m.Name = m_info.Name;
            if (!m_saveRSP)
                return;
            MInfo = new MarkerDrawing();
            MInfo.Markers = Res;
            MInfo.Amp = new MemS(lines.Count, np);
            for (int x = 0; x < lines.Count; x++)
                for (int y = 0; y < np; y++)
                    MInfo.Amp[x, y] = (short)Math.Min(lines[x][y].Amp >> 16, short.MaxValue);
        }
    }
}
