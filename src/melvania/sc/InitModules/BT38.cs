/*
 * Sets up one CBUS module with a single station, ID 75, which carries a voltage signal on channel
 * 2 and a current signal on channel 3. A loopback functional block is registered in the ADC_Scint
 * role, and four mask parameters then bind settings to that block.
 */
namespace melvania.sc.InitModules
{
    using melvania.lib.Interfaces;
    using melvania.lib;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;

    public class BT38 : CBUSModuleBuilder
    {
        public BT38(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)  { }


        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
            // Used as both ID arguments of the station.
            const int MotherStationID = 75;
            CBUSStation qs = AddCBUS_Station("BT38", MotherStationID, MotherStationID);
            //можно бы обойтись только одной ячейкой памяти на весь блок,
            //но это нужно указывать явно, иначе - 2 ячейки для U и I
            Cygnal.AddU(new CygnalADC("TSTV0", qs, 2, 1, 0.0, 0.0));
            Cygnal.AddI(new CygnalADC("TSTI0", qs, 3, 1, 0.0, 0.0));

            FBFreqBT38 freqdiv = new FBFreqBT38();
            freqdiv.Init();

            FBLoopback loopback = new FBLoopback(qs);

            manager.Fblocks.AddFunctionalBlock(FBRole.ADC_Scint, loopback);

            // All four mask parameters share the loopback block. Each has its own second argument,
            // 0x0 to 0x3, and the same third argument, 0x1.
            AddCBUSHParameter(new CbusPrmMask(CBUSParams.UseScintillator, loopback, 0x0, 0x1));
            AddCBUSHParameter(new CbusPrmMask(CBUSParams.UseInjectionCurrent, loopback, 0x1, 0x1));
            AddCBUSHParameter(new CbusPrmMask(CBUSParams.UseInjectionVoltage, loopback, 0x2, 0x1));
            AddCBUSHParameter(new CbusPrmMask(CBUSParams.UseBeamCurrent, loopback, 0x3, 0x1));

        }
    }
}
