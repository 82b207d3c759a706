/*
 * Laser_2G variant that creates an FBLaser_3 block and defines its own ADC signal set.
 */
namespace melvania.sc.InitModules 
{
    using System.Collections;

    using  melvania.lib.Interfaces;
    using  melvania.lib;
    using  melvania.sc.HWCore;
    using  melvania.sc.ScanLib;

    public class Laser_3 : Laser_2G
    {
        public Laser_3(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }

        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            return new FBLaser_3(qs);
        }

        /// <summary>
        /// Runs CreateTSCyg first, then reads the station's ADC10 parameter table once and passes
        /// it to three signals. These are voltage on channel 2, current on channel 3 and voltage on
        /// channel 10, all with coefficient 0.000192.
        /// </summary>
        protected override void AddCygnalADCs(CBUSStation qs, IStationDescription isd)
        {
            CreateTSCyg(qs, isd);
            Hashtable ht = isd.ADC10Parameters();

            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 2, 0.000192, 0.0, 0.0));
            Cygnal.AddI(new CygnalADC10("Laser", qs, ht, 3, 0.000192, 0.0, 0.0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 10, 0.000192, 0.0, 0.0));
        }
    }

   
}
