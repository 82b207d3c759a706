using System;
using System.Collections.Generic;
using norlania.lib.math.geom;

namespace melvania.processing.markers.align
{
    /// <summary>
    /// One marker name over all files: the positions the files give it, their average and
    /// spread, and the base position the files are aligned to.
    /// </summary>
    internal class MarkerInfo
    {
        public string Name;
        public int NMrk;
        VD3 m_sum, m_base;
        double m_sum2;

        public MarkerInfo(string name, VD3 pos)
        {
            Name = name;
            m_base = pos;
        }

        public void Reset()
        {
            NMrk = 0;
            m_sum = new VD3();
            m_sum2 = 0;
        }

        public void Add(VD3 p)
        {
            NMrk++;
            m_sum = m_sum + p;
            m_sum2 += p.X * p.X + p.Y * p.Y + p.Z * p.Z;
        }

        public void SetBase(VD3 p)
        {
            m_base = p;
        }

        public VD3 GetBase()
        {
            return m_base;
        }

        public VD3 GetAverage()
        {
            return NMrk == 0 ? m_base : m_sum * (1.0 / NMrk);
        }

        /// <summary>
        /// RMS distance of the positions from their average, um.
        /// </summary>
        public double GetErr()
        {
            if (NMrk == 0) return 0;
            VD3 a = GetAverage();
            return Math.Sqrt(Math.Max(0, m_sum2 / NMrk - (a.X * a.X + a.Y * a.Y + a.Z * a.Z)));
        }

        public static List<MarkerAA> GetAvgMarkers(List<MarkerInfo> lst)
        {
            List<MarkerAA> r = new List<MarkerAA>();
            foreach (MarkerInfo mi in lst)
            {
                if (mi.NMrk == 0) continue;
                VD3 a = mi.GetAverage();
                r.Add(new MarkerAA(mi.Name, a.X, a.Y, a.Z, MarkerType.Empty));
            }
            return r;
        }
    }
}
