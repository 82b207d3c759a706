/*
 * Replaces the BR17 station setup in CreateRFMHz11. It adds the station, calls CreateTSPtP with
 * zeros and registers three ADC10 signals from the station's parameter table: voltage on channel
 * 13, current on 14 and voltage on 15. It then returns the station to the caller.
 */
namespace melvania.sc.InitModules {
    using System.Collections;

    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;

    public class RF_Module_BR17B : RF_Module_BR17
    {
        public RF_Module_BR17B(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }

        protected override CBUSStation CreateRFMHz11(IStationDescription prm)
        {
            CBUSStation station = AddCBUS_Station(prm);
            CreateTSPtP(station, prm, 0, 0);

            Hashtable ht = prm.ADC10Parameters();

            Cygnal.AddU(new CygnalADC10(station, ht, 13));
            Cygnal.AddI(new CygnalADC10(station, ht, 14));
            Cygnal.AddU(new CygnalADC10(station, ht, 15));
            return station;
        }
    }

   
}
