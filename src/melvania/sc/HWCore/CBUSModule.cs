/*
 * A board that holds a serial number and a list of CBUS stations; AddCBUS_Station appends in call
 * order and does not check for duplicates.
 */
using System.Collections.Generic;

using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A board whose processors are CBUS stations.
    /// </summary>
    public class CBUSModule : ModuleBase
    {
        public string serialNumber;
        public readonly List<CBUSStation> Stations = new List<CBUSStation>();

        public CBUSModule(string id) : base(id)
        {
        }

        public void AddCBUS_Station(CBUSStation st)
        {
            Stations.Add(st);
        }
    }
}
