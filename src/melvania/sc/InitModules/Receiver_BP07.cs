/*
 * Builds the photoreceiver module. CreateStations takes the "S3DE" station description, and
 * CreateHiVoltage16 adds that station with a 16-bit high-voltage DAC registered under the VCSEL
 * role. It then adds a 24-bit ADC photocurrent channel configured from the optional parameters,
 * plus ADC10 channels for the second photocurrent and the preamp and supply voltages. Last comes
 * the thermo point, which is created only for the accepted CBUS IDs.
 */
using System;
using System.Collections;

using melvania.lib.Interfaces;
using melvania.lib.HWEnv;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.sc.InitModules
{
	public class Receiver_BP07 : Receiver_x
	{
		public Receiver_BP07(CBUSMapper _map, IModuleDescription moddescr)
			: base(_map, moddescr)
		{ }

		protected override void CreateHiVoltage16(IStationDescription prm)
		{
			CBUSStation st = AddCBUS_Station(prm);

			//16-bit high voltage digital-to-analog converter
			CBUSFunctionalBlock COMMON_HV = new HiVoltage16(st);
			// cp_HV is bound to the DAC block at index 1.
			AddCBUSHParameter(new CbusPrmE16NoConvert(CBUSParams.cp_HV, COMMON_HV, 1));
			manager.Fblocks.AddFunctionalBlock(FBRole.VCSEL, COMMON_HV);

			// This is null when the optional parameters are not a Hashtable; the ADC24 channel
			// below receives it as is.
			Hashtable optPrm = prm.OptionalParameters() as Hashtable;
			Hashtable lin = prm.ADC10Parameters();


			//ADC configuration

			//Photocurrent CH#1
			Cygnal.AddI(new CygnalADC24B_07("Photocurrent 0",
				st, optPrm, 0x07, 0, 2.5, 200.40080160320642));

			//Photocurrent CH#2
			Cygnal.AddI(new CygnalADC10("Photocurrent 1", st, lin, 6, 192.0e-6, 0.0, 0.0));

			//Preamp and power
			Cygnal.AddU(new CygnalADC10("Photoreceiver  FBV", st, lin, 1, 192.0e-6, 0.0, 0.0));
			Cygnal.AddU(new CygnalADC10("Photoreceiver M25V", st, lin, 2, 192.0e-6, 0.0, 0.0));
			Cygnal.AddU(new CygnalADC10("Photoreceiver M8V", st, lin, 3, 192.0e-6, 0.0, 0.0));
			Cygnal.AddU(new CygnalADC10("Photoreceiver M5V", st, lin, 14, 192.0e-6, 0.0, 0.0));
			Cygnal.AddU(new CygnalADC10("Photoreceiver AMPV", st, lin, 15, 192.0e-6, 0.0, 0.0));


			//---- THERMO SYSTEM ----

			if (st.CBUS_ID == 130 || st.CBUS_ID == 131)
			{
				//PROReceiver TSP0 
				CreateTSPtP(st, prm, 0, 0);
				// Returning here skips the throw, so CBUS IDs 130 and 131 are the only ones
				// accepted.
				return;
			}

			// Any other ID aborts construction after the DAC and all ADC channels above have
			// already been registered.
			throw new ApplicationException(String.Format("Unsupported Photoreceiver Module CBUS_ID {0}, expected BP07A or BP07B", st.CBUS_ID));

		}

		protected override void CreateStations(IProcessorDescr ProcessorDescr)
		{
			CreateHiVoltage16(ProcessorDescr.GetStation("S3DE"));
		}
	}
}
