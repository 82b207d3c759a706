/*
 * Holds a grid and a set of rasters, called beds, looked up by name. AddBedB(name), AddBedS,
 * AddBedI and AddBedF create a bed of the grid's size. AddBedA and the two-argument AddBedB store
 * a bed supplied by the caller. In every case an existing bed of that name is replaced. Lookups
 * return null for an unknown name, and GetBedBitMask also returns null for a bed that is not a
 * BitMask.
 */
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
            AddBed(name, bed);
        }

        public void AddBedB(string name, BitMask bed)
        {
            AddBed(name, bed);
        }

        public BitMask AddBedB(string name)
        {
            return AddBed(name, new BitMask(NX, NY));
        }

        public MemS AddBedS(string name)
        {
            return AddBed(name, new MemS(NX, NY));
        }

        public MemI AddBedI(string name)
        {
            return AddBed(name, new MemI(NX, NY));
        }

        public MemF AddBedF(string name)
        {
            return AddBed(name, new MemF(NX, NY));
        }

        T AddBed<T>(string name, T bed) where T : MemBase
        {
            // Assigning through the indexer replaces an entry of the same name instead of
            // throwing.
            m_beds[name] = bed;
            return bed;
        }

        /// <summary>
        /// The same beds on a grid whose origins and steps are multiplied by k.
        /// </summary>
        public RSPadM Scale(double k)
        {
            // Counts stay the same while origins and steps are multiplied, so k 2 turns origin 1
            // and step 0.5 into 2 and 1.
            RSPadM r = new RSPadM(new GridRect(Grid.XGrid.D0 * k, Grid.DX * k, NX, Grid.YGrid.D0 * k, Grid.DY * k, NY));
            // Beds are shared by reference, so a change to a bed shows in both pads.
            foreach (KeyValuePair<string, MemBase> kv in m_beds) r.m_beds[kv.Key] = kv.Value;
            return r;
        }
    }
}
