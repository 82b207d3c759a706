/*
 * Builds a laser module's CBUS stations and blocks through a chain of subclasses, each overriding
 * some of the protected virtual hooks. CreateStations fixes the sequence: add station CPU0, run
 * CreateThermo, create and register the laser block, attach its DAC parameters, register ADC
 * channels with Cygnal, then handle CPU1. Subclasses vary only the hooks: the laser block class,
 * the DAC parameters and their numbers, the ADC channels, and whether CPU1 is read. Every hook
 * except CreateCPU1 receives the CPU0 station.
 */
using System.Collections;

using melvania.lib;
using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;
using melvania.sc.HWCore;

namespace melvania.sc.InitModules
{
    /// <summary>
    /// Base variant; its CreateStations sequence is inherited unchanged by every class below.
    /// </summary>
    public class Laser_2 : CBUSModuleBuilder
    {
        public Laser_2(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }

        protected override void CreateStations(IProcessorDescr ipd)
        {
            IStationDescription isd = ipd.GetStation("CPU0");
            CBUSStation station = AddCBUS_Station(isd);
            CreateThermo(station, isd);

            // The block is created before AddCBUSParameters because each DAC parameter is bound to
            // it.
            CBUSFunctionalBlock lfb = CreateFBLaser(station);
			// Registered as FBLaser whichever subclass's CreateFBLaser built it.
			manager.Fblocks.AddFunctionalBlock(FBRole.FBLaser, lfb);

            AddCBUSParameters(lfb);
            AddCygnalADCs(station, isd);
            CreateCPU1(ipd);
		}

        /// <summary>
        /// CPU1 is optional: if that station is absent, or it has no FBShutter description, no
        /// shutter block is added.
        /// </summary>
        protected virtual void CreateCPU1(IProcessorDescr ipd)
        {
            IStationDescription isd = ipd.GetStation("CPU1");
            if(isd != null){
                CBUSStation station = AddCBUS_Station(isd);
                IFBDescription fbd = isd.GetFBDescription("FBShutter");
                if(fbd != null){
                    FunctionalBlock fbSh = new FB_LaserShutter(station);
                    // A disabled shutter is still registered, only with FBlockEnabled set to
                    // false.
                    fbSh.FBlockEnabled = fbd.Enabled;
                    FBRole rSh = FBRole.FBLaserShutter;
                    manager.Fblocks.AddFunctionalBlock(rSh, fbSh);
                }
            }
        }

        protected virtual void CreateThermo(CBUSStation qs, IStationDescription isd){
        	// The base passes one 0 after the station description; Laser_2B's override passes two.
        	CreateTSPtP(qs, isd, 0);
        }
        protected virtual CBUSFunctionalBlock CreateFBLaser(CBUSStation qs){
        	return new FBLaser_2(qs);
        }
        /// <summary>
        /// Two CbusPrmDAC parameters on the laser block, PulserQpAmplUmV with 0 and AmplitudeUmV
        /// with 1 as third argument.
        /// </summary>
        protected virtual void AddCBUSParameters(CBUSFunctionalBlock lfb){
            AddCBUSHParameter(new CbusPrmDAC(CBUSParams.PulserQpAmplUmV, lfb, 0));
            AddCBUSHParameter(new CbusPrmDAC(CBUSParams.AmplitudeUmV, lfb, 1));
		}

        protected virtual void AddCygnalADCs(CBUSStation qs, IStationDescription isd)
		{
            CreateTSCyg(qs, isd);
            // A single CygnalADC added with AddU; its 0.000192 factor is the one every variant
            // below also uses.
            Cygnal.AddU(new CygnalADC("Laser", qs, 15, 0.000192, 0, 0));
        }
    }

    /// <summary>
    /// Switches DAC parameters to CbusPrmDACNoConvert and ADCs to CygnalADC10 driven by the
    /// station's ADC10Parameters table.
    /// </summary>
    public class Laser_2B : Laser_2
    {
        /// <summary>
        /// Virtual, so a subclass can move the pulser parameter; Laser_2B and Laser_2C use it,
        /// while Laser_2E and later pass 7 directly.
        /// </summary>
        public virtual int QPAdr(){return 3;}
        public Laser_2B(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }

        protected override void CreateThermo(CBUSStation qs, IStationDescription isd){
            CreateTSPtP(qs, isd, 0, 0);
        }
        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb)
        {
            // The pulser parameter uses the overload with two extra integers, 16 and 20;
            // AmplitudeUmV on 2 uses the short one.
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.PulserQpAmplUmV, lfb, QPAdr() ,16, 20));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.AmplitudeUmV,    lfb, 2));
		}
        protected override void AddCygnalADCs(CBUSStation qs, IStationDescription isd)
		{
            CreateTSCyg(qs, isd);
            // The same table feeds both channels: 2 is added through AddU, 3 through AddI.
            Hashtable adc10pars = isd.ADC10Parameters();
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 2, 0.000192, 0, 0));
            Cygnal.AddI(new CygnalADC10("Laser", qs, adc10pars, 3, 0.000192, 0, 0));
        }
    }
    public class Laser_2C : Laser_2B
    {
        public Laser_2C(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }

        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb)
        {
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.PulserQpAmplUmV, lfb, QPAdr(), 16, 20));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.AmplitudeUmV, lfb, 2));
            // Added on top of Laser_2B's two parameters, with 4 and the range 21 to 25 following
            // the pulser's 16 to 20.
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.AmplitudeExtUmV, lfb, 4,21, 25));
		}
    }
    public class Laser_2E : Laser_2C
    {
        public Laser_2E(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }
        /// <summary>
        /// Laser_2E and its subclasses keep Laser_2B's thermo and ADC setup and change only the
        /// block and parameters.
        /// </summary>
        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            return new FBLaser_2E(qs);
        }
        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb){
            // Only the pulser parameter remains, now on 7; no AmplitudeUmV is registered.
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.PulserQpAmplUmV, lfb, 7,16, 20));
        }
    }
    public class Laser_2G : Laser_2E
    {
        public Laser_2G(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }
        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            return new FBLaser_2G(qs);
        }
        /// <summary>
        /// The three integer pairs 16–20, 21–25 and 26–30 are consecutive and do not overlap.
        /// </summary>
        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb)
        {
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.PulserQpAmplUmV, lfb, 7, 16, 20));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.AmplitudeExtUmV, lfb, 4, 21, 25));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.AmplitudeIntUmV, lfb, 5, 26, 30));
        }
    }

    public class Laser_5 : Laser_2G
    {
        public Laser_5(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr) { }
        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            // Laser_5 builds an FBLaser_4X but inherits Laser_2G's three DAC parameters.
            return new FBLaser_4X(qs);
        }

        /// <summary>
        /// Empty override: CPU1 and its shutter are never looked up, even if the description lists
        /// them.
        /// </summary>
        protected override void CreateCPU1(IProcessorDescr ipd)
        {
            
        }

        /// <summary>
        /// Twelve ADC10 channels, 1 through 12, all with the same factor; channel 3 alone goes
        /// through AddI, as in Laser_2B.
        /// </summary>
        protected override void AddCygnalADCs(CBUSStation qs, IStationDescription isd)
		{
            CreateTSCyg(qs, isd);
            Hashtable adc10pars = isd.ADC10Parameters();
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 1, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 2, 0.000192, 0, 0));
            Cygnal.AddI(new CygnalADC10("Laser", qs, adc10pars, 3, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 4, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 5, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 6, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 7, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 8, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 9, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 10, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 11, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("Laser", qs, adc10pars, 12, 0.000192, 0, 0));
        }
    }
}
