using System.Collections;

using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.lib.RelPRV
{
    /// <summary>
    /// CBUS side of the description: a module's stations and a station's functional blocks.
    /// </summary>
    public partial class PrvDescription : ICBUSModuleDescription, IProcessorDescr, IStationDescription
    {
        public IProcessorDescr ProcessorDescr => this;

        /// <summary>
        /// A CBUS_ID member name, or a raw station id number.
        /// </summary>
        public CBUS_ID ID
        {
            get
            {
                string v = Str();
                int n;
                return int.TryParse(v, out n) ? (CBUS_ID)n : (CBUS_ID)System.Enum.Parse(typeof(CBUS_ID), v);
            }
        }

        public int ADDR => Int();
        public int Version => Int();
        public int FIRMWARE_CSM => Int();
        public int Diag => Int();

        public IStationDescription GetStation(string name)
        {
            return Child("Station", name);
        }

        public IFBDescription GetFBDescription(string name)
        {
            return Child("FB", name);
        }

        public Hashtable ADC10Parameters()
        {
            return Table("Adc10");
        }

        public object OptionalParameters()
        {
            return Table("Optional");
        }
    }
}
