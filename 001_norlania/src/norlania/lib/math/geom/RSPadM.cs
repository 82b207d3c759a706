using System.Collections.Generic;

namespace norlania.lib.math.geom
{
    /// <summary>
    /// A grid with named rasters ("beds") on it.
    /// </summary>
    public class RSPadM
    {
        public GridRect Grid;
        Dictionary<string, MemBase> m_beds = new Dictionary<string, MemBase>();

        public RSPadM(GridRect grid)
        {
            Grid = grid;
        }

        public int NX { get { return Grid.NX; } }
        public int NY { get { return Grid.NY; } }

        public MemBase GetBedArray(string name)
        {
            MemBase m;
            return m_beds.TryGetValue(name, out m) ? m : null;
        }

        public BitMask GetBedBitMask(string name)
        {
            return GetBedArray(name) as BitMask;
        }

        public void AddBedA(string name, MemBase bed)
        {
            m_beds[name] = bed;
        }

        public void AddBedB(string name, BitMask bed)
        {
            m_beds[name] = bed;
        }

        public BitMask AddBedB(string name)
        {
            BitMask b = new BitMask(NX, NY);
            m_beds[name] = b;
            return b;
        }

        public MemS AddBedS(string name)
        {
            MemS b = new MemS(NX, NY);
            m_beds[name] = b;
            return b;
        }

        public MemI AddBedI(string name)
        {
            MemI b = new MemI(NX, NY);
            m_beds[name] = b;
            return b;
        }

        public MemF AddBedF(string name)
        {
            MemF b = new MemF(NX, NY);
            m_beds[name] = b;
            return b;
        }

        /// <summary>
        /// The same beds on a grid whose origins and steps are multiplied by k.
        /// </summary>
        public RSPadM Scale(double k)
        {
            RSPadM r = new RSPadM(new GridRect(Grid.XGrid.D0 * k, Grid.DX * k, NX, Grid.YGrid.D0 * k, Grid.DY * k, NY));
            foreach (KeyValuePair<string, MemBase> kv in m_beds) r.m_beds[kv.Key] = kv.Value;
            return r;
        }
    }
}
