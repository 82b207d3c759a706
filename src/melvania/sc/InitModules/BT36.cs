/*
 * Builds the CBUS station for an RF power meter module from the processor's "S3DN" station
 * description. It registers a removable attenuator as a functional block and binds it to its CBUS
 * parameter, then calls CreateTSPtP on the station. Finally it adds two ADC10 voltage channels, on
 * inputs 2 and 3, for the forward and reflected RF sensors.
 */
using System.Collections;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.sc.InitModules
{
	/// <summary>
	/// Типовой модуль измерителя ВЧ мощностей.
	/// </summary>
	public class BT36 : CBUSModuleBuilder
	{
		public BT36(CBUSMapper _map, IModuleDescription moddescr)
			: base(_map, moddescr)
		{
		}

		protected override void CreateStations(IProcessorDescr ProcessorDescr)
		{
			IStationDescription ps = ProcessorDescr.GetStation("S3DN");

			// Every block and channel below is attached to this one station.
			CBUSStation st = AddCBUS_Station(ps);


			//
			//1. Attenuator #1
			//
			FBRFAttenuator el = new FBRFAttenuator(st, 0);
			manager.Fblocks.AddFunctionalBlock(FBRole.RFPathAttenuator1, el);

			// Index 0 binds the removable-attenuator parameter to the attenuator created above.
			AddCBUSHParameter(new CbusPrmRFA(CBUSParams.cp_RF_removable_atten, el, 0));

			CreateTSPtP(st, ps, 0, 0);

			//---------------------------------------------------------------------------
			//PowerMeter Sensors
			//---------------------------------------------------------------------------
			Hashtable lin = ps.ADC10Parameters();

			//RF forward sensor
			Cygnal.AddU(new CygnalADC10("RFV0", st, lin, 2, 1.0, 0.0, 0.0));

			//RF reflected sensor
			Cygnal.AddU(new CygnalADC10("RFV1", st, lin, 3, 1.0, 0.0, 0.0));


		}
	}
}
