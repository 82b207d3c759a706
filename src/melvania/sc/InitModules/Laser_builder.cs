/*
 * Holds three laser module builders. Laser_0 builds its station from the processor's S3DQ
 * description, registers an FBLaser_1 block in the Laser role and adds two DAC parameters. Laser_1
 * overrides nothing, so it builds exactly what Laser_0 does. Laser_4 follows the Laser_2G pattern
 * with an FBLaser_4 block and six ADC signals.
 */
namespace melvania.sc.InitModules
{
    using System.Collections;

    using melvania.lib.Interfaces;
    using melvania.lib;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;

    public class Laser_0 : CBUSModuleBuilder
    {

        public Laser_0(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {

        }

          
        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
            // The station is looked up by name in the processor description rather than built from
            // a fixed ID.
            IStationDescription isd = ProcessorDescr.GetStation("S3DQ");
            CBUSStation qs = AddCBUS_Station(isd);

            CBUSFunctionalBlock lfb = new FBLaser_1(qs);
            manager.Fblocks.AddFunctionalBlock(FBRole.Laser, lfb);
            
            // VLa_Set and ILd_Set go to addresses 0 and 1 of the same block.
            AddCBUSHParameter(new CbusPrmDAC(CBUSParams.VLa_Set, lfb, 0));
            AddCBUSHParameter(new CbusPrmDAC(CBUSParams.ILd_Set, lfb, 1));


        }
    }

    public class Laser_1 : Laser_0
    {
        public Laser_1(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {

        }

    }

    public class Laser_4 : Laser_2G
    {
        public Laser_4(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }

        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            return new FBLaser_4(qs);
        }

        protected override void AddCygnalADCs(CBUSStation qs, IStationDescription isd)
        {
            // Same pattern as Laser_3 plus three more voltage channels, 6, 7 and 12, giving six
            // signals that share one parameter table.
            CreateTSCyg(qs, isd);
            Hashtable ht = isd.ADC10Parameters();
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 2, 0.000192, 0.0, 0.0));
            Cygnal.AddI(new CygnalADC10("Laser", qs, ht, 3, 0.000192, 0.0, 0.0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 6, 0.000192, 0.0, 0.0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 7, 0.000192, 0.0, 0.0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 10, 0.000192, 0.0, 0.0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, ht, 12, 0.000192, 0.0, 0.0));


        }
    }
}
