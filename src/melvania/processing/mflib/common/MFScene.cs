using System.Collections;
using melvania.processing.mflib.resolve;
using melvania.processing.mflib.work;
using norlania.lib.math;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A scan cut into areas. Each area gets one MFFiltering on the scan's resolver chain, which
    /// hands on the points of that area only; a new chain (after MFScan.ClearChain) gets new ones.
    /// </summary>
    public class MFScene
    {
        public MFScan Scan;
        public MFFiltersExt Parm;
        public SphericalArea[] Angles;
        MFFiltering[] m_parts;
        MFResolve m_chain;

        public MFScene(MFScan scan, MFFiltersExt parm, SphericalArea[] areas)
        {
            Scan = scan;
            Parm = parm;
            Angles = areas ?? scan.Head.Areas;
        }

        public MFScan Parent { get { return Scan; } }

        /// <summary>
        /// Vertical scan units per point.
        /// </summary>
        public double VRes { get { return Scan.Head.GetVRes().UnitsPerPoint; } }

        public void ClearChain()
        {
            m_parts = null;
        }

        public void AddChain(int area, MFProcessResolvedPoints proc, ArrayList heads)
        {
            if (Scan.Chain == null)
                Scan.Chain = new MFResolve(Scan.Conf);
            if (!heads.Contains(Scan))
                heads.Add(Scan);
            if (m_parts == null || m_chain != Scan.Chain)
            {
                m_parts = new MFFiltering[Angles.Length];
                m_chain = Scan.Chain;
            }
            if (m_parts[area] == null)
            {
                m_parts[area] = new MFFiltering();
                m_parts[area].SetAngles(Angles[area]);
                Scan.Chain.AddProcessor(m_parts[area]);
            }
            m_parts[area].AddProcessor(proc);
        }
    }
}
