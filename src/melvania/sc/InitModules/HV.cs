using System;
using System.Collections;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;
using melvania.sc.HWCore;

namespace melvania.sc.InitModules
{
    // Receiver Module (BP06/BP09)
    public class HV_0 : Receiver_x
    {
        /// <summary>
        /// The map and module description are passed through unchanged; Receiver_x does all setup.
        /// </summary>
        public HV_0(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }
        /// <summary>
        /// Only the S3DE station is used, with the 12-bit high-voltage variant. No photoreceiver
        /// station is created here.
        /// </summary>
        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
            CreateHiVoltage12(ProcessorDescr.GetStation("S3DE"));
        }
    }
    // Receiver Module (BP06 rev05)
    public class HV_1 : Receiver_x
    {
        public HV_1(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }
        /// <summary>
        /// This differs from HV_0 only in building the 16-bit high-voltage variant on the same S3DE
        /// station.
        /// </summary>
        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
            CreateHiVoltage16(ProcessorDescr.GetStation("S3DE"));
        }
    }
	public class Receiver_1 : Receiver_x
    {
        public Receiver_1(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr)
        {
        }

        /// <summary>
        /// The high voltage must be created first, because the CBUS_ID check below reads the
        /// station of the block this call registers.
        /// </summary>
        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
			// CreateHiVoltage16 creates hi-voltage if supported by hardware
			CreateHiVoltage16(ProcessorDescr.GetStation("S3DE"));

			//Create photomultiplier as part of receiver
			IStationDescription photomultiplierStation = ProcessorDescr.GetStation("S3DO");

			// S3DO is used without a null check, so this receiver type requires that station to be
			// described.
			CBUSStation photomultiplierCBUSStation = AddCBUS_Station(photomultiplierStation);

			IFBDescription fbshutterdescr = photomultiplierStation.GetFBDescription("FBShutter");

			// A missing FBShutter description counts as enabled; only an explicit disabled entry
			// suppresses the shutter.
			if (fbshutterdescr == null || fbshutterdescr.Enabled)
			{
				FunctionalBlock _fblock = new FB_APD_Shutter(photomultiplierCBUSStation);
				FBRole _fbrole = FBRole.Shutter;
				manager.Fblocks.AddFunctionalBlock(_fbrole, _fblock);
			}

			// If CBUS_ID( bp083 cbus id = 87) , Create TS_P_tP			
			if (((CBUSFunctionalBlock)manager.GetHiVoltage()).Station.CBUS_ID == 87)
			{
				// The four-argument overload is chosen only for CBUS_ID 87; every other ID gets
				// the three-argument form.
				CreateTSPtP(photomultiplierCBUSStation, photomultiplierStation, 0, 0);	
			}
			else			
			{ //  Create Station PCB Temeperature
				CreateTSPtP(photomultiplierCBUSStation, photomultiplierStation, 0);
			}

			//	 Create Temeperature sensor
			CreateTSCyg(photomultiplierCBUSStation, photomultiplierStation);				
		}
    }
	public class Receiver_1B : Receiver_1
	{
		public Receiver_1B(CBUSMapper _map, IModuleDescription moddescr)
			: base(_map, moddescr)
		{
		}
		/// <summary>
		/// This replaces the base high-voltage setup. It also creates the photocurrent ADCs and the
		/// station temperature sensor on the same CBUS station.
		/// </summary>
		protected override void CreateHiVoltage16(IStationDescription prm)
		{
			//Create Cbus station			
			CBUSStation cbusSt = AddCBUS_Station(prm);

			CBUSFunctionalBlock hv = new HiVoltage16(cbusSt);
			// The high-voltage parameter is registered on the block before the block is added to
			// the manager's functional blocks.
			AddCBUSHParameter(new CbusPrmE16NoConvert(CBUSParams.HVOLTAGE, hv, 1));

			// resgister functional block
			manager.Fblocks.AddFunctionalBlock(FBRole.HighVoltage16, hv);

			// create Analog values for PhotoCurrent

			// Create ADCs for Photoreceiver 		
			Hashtable opt = (prm.OptionalParameters() as Hashtable); // ADC type 1.2mV(new board)or 2336mV(old board) Diff FS = +-1024			

			// The ADC kind is chosen by CBUS_ID. Only 93 and 87 are accepted. Any other ID throws,
			// but only after the station and the high-voltage block have already been added above.
			if (cbusSt.CBUS_ID == 93)
			{
				// For ID 93 the optional parameters read above are discarded in favour of the
				// ADC10 parameter set.
				opt = prm.ADC10Parameters(); // ADC type2 single end 2.5V reference voltage ,offset = 0				

				// Photocurrent1
				//	 FS = 2^10(2.5V/10uA) = 256uA aF =200.40080160320642[V]
				//		slope = 196.4 integ = 0;

				Cygnal.AddI(new CygnalADC10("Photocurrent 0", cbusSt, opt, 7, 0.0, 2.5, 200.40080160320642));

				// Photocurrent2
				// INPUTRANGE= 10uA; Offset error = 30mV,  FS = 2^10*(2.5 + 0.03)/10uA = 257.0 uA a_F 
				// Gain error = -1.3% at 25 degree : change for 10[V/A]
				Cygnal.AddI(new CygnalADC10("Photocurrent 1", cbusSt, opt, 8, 0, 2.5, 10));


				// The temperature sensor is created after the photocurrent channels in both
				// supported branches.
				CreateTSPtP(cbusSt, prm, 0, 0);	
			}
			else if (cbusSt.CBUS_ID == 87)
			{ // ADC type3 24bit ADC Input range = +-10.47vp, Binary , aF =200.40080160320642[V]
				// ID 87 keeps the optional parameters read above and creates one 24-bit
				// photocurrent channel on input 7.
				Cygnal.AddI(new CygnalADC24B("Photocurrent 0", cbusSt, opt, 7, 0.0, 2.5, 200.40080160320642));

				CreateTSPtP(cbusSt, prm, 0, 0);	
			}
			else
			{
				throw new ApplicationException(string.Format("Unsupported Photoreceiver Module {0}, expected BP06B_1 or BP05B_1", cbusSt.CBUS_ID.ToString()));
			}
		}
		/// <summary>
		/// Unlike Receiver_1, S3DO is optional here. Without it only the high voltage and its ADCs
		/// exist, and no temperature sensors are created in this method.
		/// </summary>
		protected override void CreateStations(IProcessorDescr ProcessorDescr)
		{
			// CreateHiVoltage16 creates hi-voltage if supported by hardware
			CreateHiVoltage16(ProcessorDescr.GetStation("S3DE"));

			//Create photomultiplier as part of receiver
			IStationDescription photomultiplierStation = ProcessorDescr.GetStation("S3DO");
			if (photomultiplierStation != null)
			{
				// check photomultiplier station existence.	 
				// if station does not exist require an old hardo				
				CBUSStation photomultiplierCBUSStation = AddCBUS_Station(photomultiplierStation);

				IFBDescription fbshutterdescr = photomultiplierStation.GetFBDescription("FBShutter");
				if (fbshutterdescr == null || fbshutterdescr.Enabled)
				{
					FunctionalBlock _fblock = new FB_APD_Shutter(photomultiplierCBUSStation);
					FBRole _fbrole = FBRole.Shutter;
					manager.Fblocks.AddFunctionalBlock(_fbrole, _fblock);
				}
			}
		}
	}
}
