/*
 * Builds the mirror and azimuth deflection functional blocks from module descriptions and
 * registers them with the module manager. Each encoder-axis builder runs InitModule, which calls
 * InitModuleParameters to check the parameter type, fill the shared EncPar, create the block, and
 * then copy motor settings onto it, so EncPar must be filled before CreateFunctionalBlock runs.
 * The file also has a passive azimuth axis that reads a 24-bit encoder, a DSP controller builder
 * gated on power and communication support, and Newport and OEM deflection builders that gather
 * encoder counts. It also has a laser-safety block that logs speed limits and a register-level DSP
 * controller simulator that drives two motor models.
 */
using System;
using System.Collections;
using System.Threading;
using System.Text;

using melvania.lib.Gen;
using melvania.lib.Interfaces;
using melvania.lib.Comm;
using melvania.sc.ScanLib;
using melvania.lib.HWEnv;
using ScannerPublished;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
	/* FBPassiveAzimuthAxis
	 *		This class defines a single axis of the passive azimuth deflection by itself, without locating the deflection zero
	 *		and without interacting with the motor directly. It encapsulates all interaction with the Encoder.
	 */

	public class FBPassiveAzimuthAxis : ModuleFunctionalBlock
	{
		/// <summary>
		/// Encoder that every position read and zeroing call on this axis goes through.
		/// </summary>
		public IEncoder	ctr;
		public override string Id
		{
			get{return "PassiveAzimuth";}
		}

		public FBPassiveAzimuthAxis(ModuleBase m, IEncoder _ctr) : base(m)
		{
			ctr = _ctr;
		}

		public override bool CheckHardwarePresence()
		{
			// Reports the hardware as present without querying it.
			FBHardwarePresent = true;
			return FBHardwarePresent;
		}

		public override void InitializeHardware()
		{
			Env.WriteLine("Initialize Hardware for :" + Id);
			ctr.InitializeHardware();
		}

		public override string name()
		{
			return Id;
		}
		public double LocateZeroMark(){return 0;}
		public void SetZeroPosition(double _pos)
		{}
		
		/// <summary>
		/// The parameterless overload zeros through ZeroCounter2, while ZeroCounter below calls the
		/// encoder's ZeroCounter.
		/// </summary>
		public void SetZeroPosition()
		{
			ctr.ZeroCounter2();
		}
		/// <summary>
		/// Returns degrees, through EmbPos.
		/// </summary>
		public double GetControllerPosition()
		{
			return EmbPos();
		}

		public int EncCircle{get{return ctr.EncCircle;}}

		/// <summary>
		/// Converts the raw counter to degrees by keeping the low 24 bits, sign-extending from bit
		/// 23, and scaling by 360/EncCircle. With EncCircle 3600, a raw value of 0xFFFFFF becomes
		/// -1 count, which is -0.1 degrees, and 0x000E10 (3600) becomes 360 degrees.
		/// </summary>
		public virtual double EmbPos()
		{
			// only 24 bits are seen in the position, sign extended from bit 23
			// 2^24 = 16777216
			int _ep = (int)ctr.CurrentPosition & 0xffffff;
			// When bit 23 is set, the top byte is filled with ones so the 24-bit value reads as
			// negative in a 32-bit int. For example, 0x800000 becomes -8388608.
			if((_ep & 0x800000) != 0)
				_ep |= unchecked((int)0xff000000);

			return ( _ep * 360.0 / ( this.EncCircle));
		}

		/// <summary>
		/// Raw count cast to int, without the 24-bit mask and sign extension that EmbPos applies.
		/// </summary>
		public int EncoderPos{get{ return (int)ctr.CurrentPosition;}}
		public void ZeroCounter()
		{
			ctr.ZeroCounter();
		}
	}

	public class EncoderParametersSetter : CommonEncoderParameters
	{
		public EncoderParametersSetter(IEncoderParameters ipr)
		{
			EncoderDivider = ipr.EncoderDivider;
			// EncoderCount is cast to uint, so a negative count wraps to a large value.
			EncCircle = (uint)ipr.EncoderCount;
		}
	}

	public class DspEncoderParametersSetter : EncoderParametersSetter
	{
		/// <summary>
		/// The cast requires the DSP parameters to also implement IEncoderParameters; otherwise it
		/// throws InvalidCastException.
		/// </summary>
		public DspEncoderParametersSetter(IDspParameters ipr) : base((IEncoderParameters)ipr)
		{
			XilDivider = (ushort)ipr.XilDivider;
			SecondaryEncoderEnabled = ipr.SecondaryEncoderEnabled;
		}
	}

	/// <summary>
	/// Base for deflection builders. Subclasses must assign fb in InitModuleParameters, because
	/// InitModule registers fb right afterwards.
	/// </summary>
	public abstract class DeflectionModuleBuilder : melvania.sc.InitModules.ModuleBuilder
	{
		protected ModuleFunctionalBlock fb;
		protected abstract string ParametersPath{get;}
		public abstract void InitModuleParameters(IDeflectionParameters prm);
		public DeflectionModuleBuilder(IModuleDescription moddescr) : base(moddescr)
		{
			FBCommunicationModule commod = manager.GetCommunicationModule();
			// Every block built here is attached to the module that owns the communication module.
			module = commod.parent;
		}
		public override void InitModule()
		{
			// The description must implement IDeflectionModuleDescription; otherwise dmd is null
			// and the Enabled check below throws.
			IDeflectionModuleDescription dmd =  (ModuleDescription as IDeflectionModuleDescription);
			if(dmd.Enabled ==false)
				return;
			// Creates fb, so it has to run before the role registration below.
			InitModuleParameters(dmd.DeflectionParameters);
			// An empty role string still builds the block, but it is not added to Fblocks.
			if(dmd.Role != "")
			{
				FBRole role = FunctionalBlock.RoleFromString(dmd.Role);
				manager.Fblocks.AddFunctionalBlock(role,fb);
			}
 

		}

	}

	// since there are a few different encoders - make a different one to create its own parameters - encapsulate the parameter extraction.

	public abstract class EncoderAxisBuilder : DeflectionModuleBuilder
	{
		/// <summary>
		/// Filled by ExtractEncoderParameters and then read and edited by CreateFunctionalBlock.
		/// </summary>
		protected CommonEncoderParameters EncPar;
		protected EncoderAxisBuilder(IModuleDescription moddescr) : base(moddescr){}
	}


	public abstract class DspBuilderBase : EncoderAxisBuilder
	{
		/// <summary>
		/// Set by InitModuleParameters before CreateFunctionalBlock and FillMotorDspParameters read
		/// it.
		/// </summary>
		protected IDspParameters DspPar = null;

		protected abstract void CreateFunctionalBlock();
		protected DspBuilderBase(IModuleDescription moddescr) : base(moddescr){}

		protected void FillMotorDspParameters(IMCBspModule mc)
		{
			// fb must be an FBDspMotor here; otherwise the cast throws InvalidCastException.
			FBDspMotor mot = (FBDspMotor)fb;
			mot.MaxSpeed = DspPar.MaxSpeed;
			mot.MinSpeed = DspPar.MinSpeed;
			mot.ParkingPos = DspPar.ParkingPosition;
			mot.ParkingPosSpec = DspPar.ParkingPositionSpecified;
			mot.SetDefaultAcceleration(DspPar.Acceleration);
			mot.UseMotionStatus = DspPar.UseMotionStatus;
			mot.PhaseOffset = DspPar.PhaseOffset;
mot.HallSensorPresent = DspPar.HallSensorPresent;
			mot.HallMap = DspPar.HallMap;

		}

		/// <summary>
		/// Order matters: check the type, store DspPar, build EncPar, create fb from EncPar, then
		/// fill motor fields on the new fb.
		/// </summary>
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			// This local shadows the field until it is assigned to the field two lines below.
			IDspParameters DspPar = prm as IDspParameters;
			if(DspPar == null)
				throw new ApplicationException("Wrong parameters in DspBuilderbase");
			
			this.DspPar = DspPar;
			// The digital side of the communication module becomes the encoder's
			// CommunicationModule.
			IMCBspModule mc = manager.GetCommunicationModule().m_digital;
			ExtractEncoderParameters(mc, prm);

			CreateFunctionalBlock();
			FillMotorDspParameters(mc);
			FBDspMotor mot = (FBDspMotor)fb;
			mot.TargetingSpeed = DspPar.TargetingSpeed;
			mot.MotorSetup = DspPar.MotorSetup;
		}

		protected void ExtractEncoderParameters(IMCBspModule mc, IDeflectionParameters _prm)
		{
			EncPar = new DspEncoderParametersSetter((IDspParameters)_prm);
			EncPar.CommunicationModule = mc;

		}


		/// <summary>
		/// Links the motor to the DspController block, which FBDspController_Builder must have
		/// registered earlier. Throws if that block is absent.
		/// </summary>
		protected void SetController()
		{
			FBDspController cntr = manager.Fblocks[FBRole.DspController] as FBDspController;
			if(cntr == null)
				throw new ApplicationException("FBDspController missing, it is required to suppotr DSP-based motor axis");
			FBDspMotor mot = (FBDspMotor)fb;
			mot.Contr = cntr;

		
		}
	}

	public abstract class DspMirror : DspBuilderBase
	{
		protected const int MirrorAxisChannel = 0;
		protected DspMirror(IModuleDescription moddescr) : base(moddescr){}

		protected override string ParametersPath{ get{return "DspMotorMirrorParameters";}}

		protected override void CreateFunctionalBlock()
		{
			EncPar.Name = "Mirror";
			EncPar.Channel = MirrorAxisChannel;
			// The encoder is built from EncPar as it stands after Name and Channel are set.
			IEncoder enc = new XilBYEncoderAxis(EncPar);
			fb = new FBDspMirrorSIGNUM(module, enc);
		}

	}

	public abstract class DspPan : DspBuilderBase
	{
		protected DspPan(IModuleDescription moddescr) : base(moddescr){}

		protected override string ParametersPath{ get{return "DspMotorAzimuthParameters";}}

		/// <summary>
		/// The base call runs first, so fb exists before the pan-only fields are copied. prm must
		/// implement both IDspParameters and IDspPanParameters.
		/// </summary>
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			base.InitModuleParameters(prm);
			FBDspAzimuthBase azi = (FBDspAzimuthBase)fb;
			IDspPanParameters panDsp = prm as IDspPanParameters;
			if(panDsp == null)
				throw new ApplicationException("Wrong parameters in DspPan");
			azi.ReturnSpeed			= panDsp.ReturnSpeed;
			azi.GearBox				= panDsp.GearBox;
			azi.CompletePass		= panDsp.CompletePass;
			azi.TimeCorr			= panDsp.TimeCorr;
			// defSpeed takes the targeting speed from the pan parameters.
			azi.defSpeed			= panDsp.TargetingSpeed;
			azi.ReturnSpeed			= panDsp.ReturnSpeed;
			azi.RotationAccuracy	= panDsp.RotationAccuracy;
		}
	}

	public class DspMotorMirror : DspMirror
	{
		public DspMotorMirror(IModuleDescription moddescr) : base(moddescr){}


		/// <summary>
		/// Runs the common DSP setup first, then copies the mirror-down flag. prm must also
		/// implement IDspMirrorParameters.
		/// </summary>
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			base.InitModuleParameters(prm);
			FBDspMirrorBase fbdsp = (FBDspMirrorBase)fb;
			IDspMirrorParameters dsppm = prm as IDspMirrorParameters;
			if(dsppm == null)
				throw new ApplicationException("Bad DspMirrorParameters in DspMotor_0");

			fbdsp.bMirrorDown = dsppm.bMirrorDown;

		}

		protected override void CreateFunctionalBlock()
		{
			EncPar.Name = "Mirror";
			EncPar.Channel = MirrorAxisChannel;
			IEncoder enc = new XilBYEncoderAxis(EncPar);
			fb = new FBDspMirrorSIGNUM(module, enc);

		}

	}

	public class DspMotorAzimuth : DspPan
	{
		/// <summary>
		/// The input encoder uses channel 4 and the output encoder uses channel 1.
		/// </summary>
		private const int PanInputAxisChannel = 4;
		private const int PanOutputAxisChannel = 1;
		public DspMotorAzimuth(IModuleDescription moddescr) : base(moddescr){}

		protected override string ParametersPath{ get{return "DspMotorAzimuthParameters";}}

		/// <summary>
		/// When an input-axis count is given, the output encoder is built from EncPar first, then
		/// EncPar is replaced by MakeInputEncPar and the input encoder is built from the new
		/// values. Reversing that order would give both encoders the input settings. Otherwise a
		/// single output encoder serves as both input and output.
		/// </summary>
		protected override void CreateFunctionalBlock()
		{
			FBDspAzimuthBase pan = null;
			IDspPanParameters panPar = (IDspPanParameters)DspPar;
			EncPar.Name = "AzimuthOutput";
			EncPar.Channel = PanOutputAxisChannel;
			IMCBspModule mc = EncPar.CommunicationModule;
			if(panPar.InputAxisEncoderCountSpecified)
			{
				EncPar.EnableIndex = false;
				EncPar.DataPacketsP = true;
				XilBYEncoderAxis outenc = new XilBYEncoderAxis(EncPar);

				MakeInputEncPar(panPar, mc);
				IEncoder inenc = new XilBYEncoderAxis(EncPar);
				pan = new FBDspAzimuthFull(module, inenc, outenc);
			}
			else
			{
				EncPar.EnableIndex = false;
				EncPar.DataPacketsP = true;
				XilBYEncoderAxis outenc = new XilBYEncoderAxis(EncPar);
				pan = new FBDspAzimuthFull(module, outenc, outenc);
			}
			fb = pan;
		}

		/// <summary>
		/// Replaces EncPar with a fresh input-axis parameter set on channel 4, with index enabled
		/// and divider 1. It throws when no input count is given and GearBox is not 1.
		/// </summary>
		protected void MakeInputEncPar(IDspPanParameters panPar, IMCBspModule mc)
		{
			EncPar = new CommonEncoderParameters();
			if(!panPar.InputAxisEncoderCountSpecified && panPar.GearBox != 1)
				throw new ApplicationException("No InputAxisEncoderCount specified for Hall Emulation or DSP in PAN");
			EncPar.EncCircle = (uint)panPar.InputAxisEncoderCount;
			EncPar.Channel = PanInputAxisChannel;
			EncPar.Name = "AzimuthInput";
			EncPar.SecondaryEncoderEnabled = false;
			EncPar.DataPacketsP = true;
			EncPar.EnableIndex = true;
			EncPar.GearBox = (uint)panPar.GearBox;
			EncPar.XilDivider = 0;
			EncPar.EncoderDivider = 1.0;
			// For example, GearBox 10 and EncCircle 4000 with divider 1.0 gives TmlCircle 40000.
			EncPar.TmlCircle = EncPar.GearBox * EncPar.EncCircle / EncPar.EncoderDivider;
			EncPar.CommunicationModule = mc;


		}
	}


	public class FBDspController_Builder : DeflectionModuleBuilder
	{
		melvania.lib.RelPRV.IFBlockDsp Descr;
		/// <summary>
		/// Descr is null when descr is not an IFBlockDsp, and GlobalSetup then keeps its default.
		/// </summary>
		public FBDspController_Builder(IModuleDescription descr):base(null)
		{
			Descr = descr as melvania.lib.RelPRV.IFBlockDsp;
		}

		/// <summary>
		/// Creates the DSP controller only if none exists, FBPower is registered and supports DSP,
		/// and the communication module supports DSP motors. Any failed check logs an error and
		/// returns without creating anything.
		/// </summary>
		public override void InitModule()
		{
			FunctionalBlock fb = manager.Fblocks[FBRole.DspController];
			if(fb != null)
			{
				melvania.lib.HWEnv.HWEnv.WriteErrorLine("DspController already created");
				return;
			}
			FBPower fbp = manager.Fblocks[FBRole.Power] as FBPower;
			if(fbp == null)
			{
				melvania.lib.HWEnv.HWEnv.WriteErrorLine("FBPower is not available during Dsp controller creation");
				return;
			}
			if(!fbp.IsDspSupported())
			{
				melvania.lib.HWEnv.HWEnv.WriteErrorLine("Dsp is not supported by FBPower during Dsp controller creation");
				return;
			}
			FBCommunicationModule fbc = manager.GetCommunicationModule();
			if(!fbc.SupportsDspMotor)
			{
				melvania.lib.HWEnv.HWEnv.WriteErrorLine("Dsp is not supported by BY during Dsp controller creation");
				return;
			}
			// here it is safe to create

			melvania.lib.HWEnv.HWEnv.WriteLine("Creating DSP Controller");
			FBDspController controller = new FBDspController();
			if(Descr != null)
				controller.GlobalSetup = Descr.GlobalSetup;
			manager.Fblocks.AddFunctionalBlock(FBRole.DspController, controller);
			// The controller is enabled after it is added to Fblocks.
			controller.FBlockEnabled = true;
		}

		/// <summary>
		/// InitModule here never calls InitModuleParameters, so these throw only on a direct call.
		/// </summary>
		protected override string ParametersPath {get{throw new NotImplementedException();}}
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			throw new NotImplementedException();
		}

	}

	public class EmbDeflection : EmbWrapper
	{
		public EmbDeflection(ICommunicationModule mm) : base(mm){}

		/// <summary>
		/// Maps each EMBDeflection value to a register address for ReadEmb and WriteEmb.
		/// </summary>
		public uint this[EMBDeflection n]
		{
			get{return ReadEmb((uint)n);}
			set{WriteEmb((uint)n, value);}
		}

	}


}

namespace melvania.sc.InitModules
{
	using melvania.sc.Deflection;
	/*
	 * This class creates the Deflection functional block
	 * it depends on it being on the same module it is created on because it accesses virtually every HW element of a module
	 * */
	public class FBSphericalDeflection_Builder : DeflectionModuleBuilder
	{
		/// <summary>
		/// Both constructors ignore their arguments and pass null to the base.
		/// </summary>
		public FBSphericalDeflection_Builder(ModuleManager mm, melvania.lib.RelPRV.IFBlock descr):base(null){}
		public FBSphericalDeflection_Builder():base(null){}
		/// <summary>
		/// Builds the spherical deflection only when a scanner identification exists and names the
		/// Newport system; otherwise it returns quietly.
		/// </summary>
		public override void InitModule()
		{
			melvania.lib.RelPRV.ScannerIdentification id = melvania.sc.SurphBridge.ScannerEnv.PrvContent.ScannerIdentification();
			if(id == null)
				return;
			if(id.DeflectionSystem !=  melvania.lib.RelPRV.DEFLECTIONSYSTEM.Newport)
				return;
			melvania.sc.ScanStreaming.EncoderData ed = InitEncoderData();

			// This is a local variable, not the inherited fb field.
			Deflection.FBSphericalDeflection fb = new FBSphericalDeflection();
			fb.MEncoderData = ed;
			SurphBridge.Scan.Modules.Fblocks.AddFunctionalBlock(FBRole.Deflection, fb);
		}
		protected override string ParametersPath{get{throw new NotImplementedException();}}
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Copies AX, the marker angles and, when supported, the encoder support window from the
		/// deflection info. It then scans every module description: the role "MirrorAxis" sets
		/// EncMirror, and any other role sets EncPan. With several non-mirror descriptions, the
		/// last one enumerated from the Hashtable wins.
		/// </summary>
		public ScanStreaming.EncoderData InitEncoderData()
		{
			ScanStreaming.EncoderData ret = new melvania.sc.ScanStreaming.EncoderData();
			Hashtable dmd = SurphBridge.ScannerEnv.PrvContent.DeflectionModuleDescriptions();
			melvania.lib.RelPRV.IDeflectionInfo di = SurphBridge.ScannerEnv.PrvContent.GetDeflInfo();
			if(di != null)
			{
				ret.AXR = di.AX;
				ret.MarkerAngles = di.MarkerAngles;
				if(di.EncHaveSupport)
				{
					ret.EncHaveSupport = true;
					ret.SupportStart = di.SupportStart;
					ret.SupportEnd = di.SupportEnd;
				}
			}
			foreach(object o in dmd.Values)
			{
				IDeflectionModuleDescription md = o as IDeflectionModuleDescription;
				if(md != null)
				{
					IEncoderParameters ep = md.EncoderParameters;
					if(ep != null)
					{
						int enc = ep.EncoderCount;
						if(md.Role == "MirrorAxis")
							ret.EncMirror = enc;
						else
							ret.EncPan = enc;
			
					}

				}
			}

			return(ret);
		}
	}

	public class FBOEMDeflection_Builder : FBSphericalDeflection_Builder
	{
		public FBOEMDeflection_Builder() : base(){}

		/// <summary>
		/// Same as the Newport path, but for the OEM system; here the block is registered before
		/// MEncoderData is assigned.
		/// </summary>
		public override void InitModule()
		{
			melvania.lib.RelPRV.ScannerIdentification id = melvania.sc.SurphBridge.ScannerEnv.PrvContent.ScannerIdentification();
			if(id == null)
				return;
			if(id.DeflectionSystem !=  melvania.lib.RelPRV.DEFLECTIONSYSTEM.OEM)
				return;

			melvania.sc.ScanStreaming.EncoderData ed = InitEncoderData();

			FBOEMDeflection fb = new FBOEMDeflection();
			SurphBridge.Scan.Modules.Fblocks.AddFunctionalBlock(FBRole.Deflection, fb);
			fb.MEncoderData = ed;
		}
	}
}


namespace melvania.sc.Deflection
{
	public class FBLaserSafety : FBLaserSafetyNoDeflection
	{
		public FBLaserSafety(CBUSStation st) : base(st){}

		public override void InitializeHardware(){
			ResetLaserSafety();
		} 
		
		/// <summary>
		/// GetSpeed and GetBSReading send the same RUN command and read data word 0, so they return
		/// the same reading.
		/// </summary>
		public override int GetSpeed()
		{
            Station.SendCmd("", CBUS_CMD.RUN, 0, 0);
			return Station.RDAT(0);
		}
		public int GetBSReading()
		{
			Station.SendCmd("", CBUS_CMD.RUN, 0, 0);
			return Station.RDAT(0);
		}
		/// <summary>
		/// Stops the mirror axis and then the pan axis when the manager implements
		/// IDeflectionModuleManager; otherwise it only logs.
		/// </summary>
		protected override void StopMotor()
		{
			if(dmanager!= null) {
				dmanager.GetMirrorAxis().Stop();
				dmanager.GetPanAxis().Stop();
			} else {
				melvania.lib.HWEnv.HWEnv.WriteErrorLine("LSFTY OnAppStart -- No deflection system! ");
			}
		}

		/// <summary>
		/// Null when the manager does not implement IDeflectionModuleManager.
		/// </summary>
		IDeflectionModuleManager dmanager{ get { return manager as IDeflectionModuleManager; } }

		/// <summary>
		/// Logs the raw limit, the time slice and the speed, then converts them to a frequency. For
		/// example, tSlice 0xFC00 gives sliceTime 1024*12/24500000 ≈ 0.0005016 s, and speedLimit
		/// 0xFF00 then gives 65536/(180000*0.0005016) ≈ 725.9 Hz.
		/// </summary>
		public override void LogSpeed() 
		{
			Thread.Sleep(2);
			int speedLimit = GetSpeedLimit();
			int tSlice = Station.RPRM(2);
			int systemFrequency = 24500000;
			int _60BrkF = 180000;
			// time slice of 12 bits is in 12/SystemFrequency
			double sliceTime =  (0x10000 - tSlice) * 12.0 / systemFrequency;
			double limitFrequency = 0;
 
			Env.WriteLine("BX62 SpeedLimit PRM3={0}; TimeSlice (prm2)= {1}; Speed {2}" , speedLimit, tSlice, GetSpeed());
			if(systemFrequency != 0 && _60BrkF != 0 ) 
				limitFrequency = (0x10000 - speedLimit) * 256.0 / (_60BrkF * sliceTime);
			
			Env.WriteLine("BX62 SpeedLimit F={0:F2}Hz TimeSlice {1:F6}", limitFrequency, sliceTime);
		}
		
	}
}


namespace melvania.sc.Deflection
{
// =====================================
	public class DspControllerSim
	{
		// controller part
		public bool miridx = false;
		public bool azidx = false;
		public bool mirini = false;
		public bool azini = false;
		/// <summary>
		/// Register file for both axes. Addresses outside 0–255 throw IndexOutOfRangeException.
		/// </summary>
		public int[] reg = new int[256];
		public MotorModel mir = new MotorModel();
		public MotorModel az = new MotorModel();

		public double FreeDeceleration = 1;

		/// <summary>
		/// The initial values go through Wr, so they are stored without Wreg's command handling.
		/// </summary>
		public DspControllerSim()
		{
			Wr(21, 17);
			Wr(20, 0);

			Wr(101, 17);
			Wr(100, 0);
		}

		// Write and read controller registers
		public void Wr(int r, int v)
		{
			reg[r] = v;
		}
		/// <summary>
		/// Math.Round uses banker's rounding by default, so 2.5 stores 2 and 3.5 stores 4.
		/// </summary>
		public void Wr(int r, double v)
		{
			reg[r] = (int) System.Math.Round(v);
		}
		public int Rd(int r)
		{
			return reg[r];
		}
		/// <summary>
		/// Joins register r (low word) and r+1 (high word) into a 64-bit value. The mask stops a
		/// negative low word from sign-extending. For example, hi 1 and lo -1 give 8589934591.
		/// </summary>
		public long RdPair(int r)
		{
			long hi = Rd(r + 1);
			long lo = Rd(r);
			return (hi << 32) + (lo & 0xFFFFFFFF);
		}

		// access an axis register
		public int MReg(int m, DspInfo.RM r)
		{
			// Axis 0 maps to M0Base; any other value maps to M1Base.
			return (m==0 ? DspDesc.M0Base : DspDesc.M1Base) + (int)r;
		}

		public void Wr(int m, DspInfo.RM r, int v)
		{
			Wr(MReg(m, r), v);
		}
		public void Wr(int m, DspInfo.RM r, double v)
		{
			Wr(MReg(m, r), v);
		}
		public int Rd(int m, DspInfo.RM r)
		{
			return Rd(MReg(m, r));
		}
		public long RdPair(int m, DspInfo.RM r)
		{
			return RdPair(MReg(m, r));
		}

		/// <summary>
		/// Stores the value, then reacts as the controller would. A CMD write runs the command. A
		/// mirror TVELL write reissues RUN while the command is RUN, so a speed change takes effect
		/// at once. A PHASE4 write marks the axis as initialised.
		/// </summary>
		public void Wreg(int addr, int val)
		{
			reg[addr] = val;
			switch(addr)
			{
				// task controller - examines its sense register, and executes command - changes its state
				// mirror
				case DspDesc.M0Base + (int)DspInfo.RM.CMD:    // mirror command
					MirrorCommand((DspInfo.CMD) val);
					break;
				case DspDesc.M0Base + (int)DspInfo.RM.TVELL:    // mirror command update
					if(Rd(0, DspInfo.RM.CMD) == (int)DspInfo.CMD.RUN)
						MirrorCommand(DspInfo.CMD.RUN);
					break;
				case DspDesc.M0Base + (int)DspInfo.RM.PHASE4:    // mirror init
					mirini = true;
					break;
				// azimuth
				case DspDesc.M1Base + (int)DspInfo.RM.CMD:    // azimuth command
					AzimuthCommand((DspInfo.CMD) val);
					break;
				case DspDesc.M1Base + (int)DspInfo.RM.PHASE4:    // azimuth init
					azini = true;
					break;
			}

		}

		/// <summary>
		/// Refreshes registers that come from the motor models before returning them. For the
		/// mirror CMD register this happens when movement is Stop, and for the azimuth when
		/// movement is Goto: it reports 2 during deceleration and 0 once stopped. In any other case
		/// the stored value is returned.
		/// </summary>
		public int Rreg(int addr)
		{
			int rc = reg[addr];
			switch(addr)
			{
				case DspDesc.M0Base + (int)DspInfo.RM.CMD:    // mirror state
					mir.Now();
					if(mir.Movement == ModelMovement.Stop)
					{
						if(mir.State == ModelState.Dec)
							rc = 2;
						else if( mir.State == ModelState.Stop)
							rc = 0;
						reg[addr] = rc;
					}
					break;
				case DspDesc.M0Base + (int)DspInfo.RM.STATUS:    // mirror status
				rc = MirrorStatus(); reg[addr] = rc;
					break;

				case DspDesc.M0Base + (int)DspInfo.RM.VELM:    // mirror speed
					mir.Now();
					// Converts the model velocity to register units and rounds it when storing.
					Wr(0, DspInfo.RM.VELM, mir.Vel * CvSpeed0);
					rc = reg[addr];
					break;
				case DspDesc.M0Base + (int)DspInfo.RM.VEL:    // current speed
					mir.Now();
					Wr(0, DspInfo.RM.VEL, mir.Vel * CvSpeed0);
					rc = reg[addr];
					break;

				case DspDesc.M1Base + (int)DspInfo.RM.CMD:    // azimuth state
					az.Now();
					if(az.Movement == ModelMovement.Goto)
					{
						if(az.State == ModelState.Dec)
							rc = 2;
						else if( az.State == ModelState.Stop)
							rc = 0;
						reg[addr] = rc;
					}
					break;
				case DspDesc.M1Base + (int)DspInfo.RM.STATUS:    // azimuth status
				rc = AzimuthStatus(); reg[addr] = rc;
					break;
				case DspDesc.M1Base + (int)DspInfo.RM.VELM:    // azimuth speed
					az.Now();
					Wr(1, DspInfo.RM.VELM, az.Vel * CvSpeed1);
					rc = reg[addr];
					break;
				case DspDesc.M1Base + (int)DspInfo.RM.VEL:    // current speed
					az.Now();
					Wr(1, DspInfo.RM.VEL, az.Vel * CvSpeed1);
					rc = reg[addr];
					break;
				case DspDesc.M1Base + (int)DspInfo.RM.ESTTIME:    // estimated time of the move set in the registers, in 1/500 s
					// Converts the travel, the TVELL pair (32 fractional bits, hence the division
					// by 2^32) and ACC back to model units. The movement time is then multiplied
					// by 500.
					Wr(1, DspInfo.RM.ESTTIME, 500 * MotorCalc.MovementTime(Rd(1, DspInfo.RM.TRAVL) / CvAngle1, RdPair(1, DspInfo.RM.TVELL) / CvSpeed1 / 4294967296.0, Rd(1, DspInfo.RM.ACC) / CvSpeed1));
					rc = reg[addr];
					break;

			}

			return rc;
		}

		/// <summary>
		/// Combines the state bits with the init flag, the index flag and a STOP bit when the
		/// velocity is exactly zero.
		/// </summary>
		protected int MirrorStatus()
		{
			mir.Now();
			DspInfo.ST st = Status(mir.State);

			if(mirini)
				st |= DspInfo.ST.INITOK;
			if(miridx)
				st |= DspInfo.ST.INDEX1;
			if(mir.Vel == 0)
				st|= DspInfo.ST.STOP;
			return (int)st;
		}

		/// <summary>
		/// Any state not listed maps to no bits.
		/// </summary>
		protected DspInfo.ST Status(ModelState st)
		{
			DspInfo.ST rc = 0;
			switch(st)
			{
				case ModelState.Run:
					rc = DspInfo.ST.READY | DspInfo.ST.RUN;
					break;
				case ModelState.Acc:
					rc = DspInfo.ST.ACC;
					break;
				case ModelState.Dec:
					rc = DspInfo.ST.DCC;
					break;
				case ModelState.Stop:
					rc = DspInfo.ST.READY;
					break;
			}
			return rc;
		}
		
		/// <summary>
		/// Register speed units per model speed unit. For example, ANGMAX 10000 gives 2 for the
		/// mirror; the azimuth factor below gives 40.
		/// </summary>
		protected double CvSpeed0 { get { return 0.0002 * Rd(0, DspInfo.RM.ANGMAX); } }

		/// <summary>
		/// RUN sets the target speed and acceleration, STOP decelerates at FreeDeceleration, and
		/// ROTIND1 halts the model and sets the index flag. Other commands are ignored.
		/// </summary>
		protected void MirrorCommand(DspInfo.CMD cmd)
		{
			switch(cmd)
			{

				case DspInfo.CMD.RUN:
					// For example, with ANGMAX 10000 a TVELL pair of 2^33 gives 8589934592/2/2^32
					// = 1 model unit.
					mir.Run(RdPair(0, DspInfo.RM.TVELL) / CvSpeed0 / 4294967296.0, Rd(0, DspInfo.RM.ACC) / CvSpeed0);
					break;
				case DspInfo.CMD.STOP:
					mir.Stop(FreeDeceleration);
					break;
				case DspInfo.CMD.ROTIND1:
					mir.NoMovement();
					miridx = true;
					break;

			}
		}

		protected int AzimuthStatus()
		{
			az.Now();
			DspInfo.ST st = Status(az.State);

			if (azini)
				st |= DspInfo.ST.INITOK;
			if (azidx)
				st |= DspInfo.ST.INDEX1;
			if (az.Vel == 0)
				st|= DspInfo.ST.STOP;
			return (int)st;
		}

		protected double CvSpeed1 { get { return 0.004 * Rd(1, DspInfo.RM.ANGMAX); } }
		/// <summary>
		/// Counts per degree. For example, ANGMAX 36000 gives 100.
		/// </summary>
		protected double CvAngle1 { get { return Rd(1, DspInfo.RM.ANGMAX) / 360.0; } }

		/// <summary>
		/// RUN is a move by TRAVL degrees. STOP and ABORT both decelerate at the ACC register rate,
		/// unlike the mirror's FreeDeceleration.
		/// </summary>
		protected void AzimuthCommand(DspInfo.CMD cmd)
		{
			switch(cmd)
			{

				case DspInfo.CMD.RUN:
					az.MoveBy(RdPair(1, DspInfo.RM.TVELL) / CvSpeed1 / 4294967296.0, Rd(1, DspInfo.RM.ACC) / CvSpeed1, Rd(1, DspInfo.RM.TRAVL) / CvAngle1);
					break;
				case DspInfo.CMD.STOP:
					az.Stop(Rd(1, DspInfo.RM.ACC) / CvSpeed1);
					break;
				case DspInfo.CMD.ROTIND1:
					az.NoMovement();
					azidx = true;
					break;
				case DspInfo.CMD.ABORT:
					az.Stop(Rd(1, DspInfo.RM.ACC) / CvSpeed1);
					break;

			}
		}
	}
}

namespace melvania.sc.Deflection
{
	public class TmlEncoderParametersSetter : EncoderParametersSetter
	{
		public TmlEncoderParametersSetter(ITmlParameters ipr) : base((IEncoderParameters)ipr)
		{
			XilDivider = (ushort)ipr.XilDivider;
			// For example, EncCircle 4000 with divider 2 gives TmlCircle 2000.
			TmlCircle = EncCircle / EncoderDivider;
			SecondaryEncoderEnabled = ipr.SecondaryEncoderEnabled;
		}
	}

	/// <summary>
	/// Follows the same order as the DSP builder: check, extract EncPar, create fb, fill motor
	/// fields.
	/// </summary>
	public abstract class TmlBuilderBase : EncoderAxisBuilder
	{
		protected ITmlParameters TmlPar = null;	
		protected abstract void CreateFunctionalBlock();
		protected TmlBuilderBase(IModuleDescription moddescr) : base(moddescr){}

		protected void FillMotorTmlParameters(IMCBspModule mc)
		{
			FBTmlMotor mot = (FBTmlMotor)fb;
			mot.MaxSpeed = TmlPar.MaxSpeed;
			mot.MinSpeed = TmlPar.MinSpeed;
			mot.ParkingPos = TmlPar.ParkingPosition;
			mot.ParkingPosSpec = TmlPar.ParkingPositionSpecified;
			// Uses the TmlPort that CreateFunctionalBlock already set, which is why filling has to
			// follow creation.
			mot.Tml.Ts = new MCBspTmlTransport(mc, mot.Tml.TmlPort);
			mot.Tml.Ts.DebugMode = TmlPar.DebugMode;
			mot.Tml.TmlAxis	= TmlPar.TmlAxis;
			mot.SetDefaultAcceleration(TmlPar.Acceleration);
			mot.ResetTime = TmlPar.ResetTime;
			mot.UseMotionStatus = TmlPar.UseMotionStatus;
			// VelocityFactor is copied only from pan parameters.
			if(TmlPar is ITmlPanParameters)
				mot.Tml.VelocityFactor = ((ITmlPanParameters)TmlPar).VelocityFactor;
		}
		public override void InitModuleParameters(IDeflectionParameters prm)
		{
			if(!(prm is ITmlParameters))
				throw new ApplicationException("Wrong parameters in TmlBuilderbase");
			TmlPar = prm as ITmlParameters;
			IMCBspModule mc = manager.GetCommunicationModule().m_digital;
			ExtractEncoderParameters(mc, prm);
			CreateFunctionalBlock();
			FillMotorTmlParameters(mc);
		}

		protected void ExtractEncoderParameters(IMCBspModule mc, IDeflectionParameters _prm)
		{
			EncPar = new TmlEncoderParametersSetter((ITmlParameters)_prm);
			EncPar.CommunicationModule = mc;
		}

	}

	public abstract class TmlMirror : TmlBuilderBase
	{
		protected const int MirrorAxisChannel = 0;
		protected TmlMirror(IModuleDescription moddescr) : base(moddescr){}

		protected override string ParametersPath{ get{return "TmlMotor_0_Parameters";}}

		protected override void CreateFunctionalBlock()
		{
			FBTmlMotor mot = null;
			EncPar.Name = "Mirror";
			EncPar.Channel = MirrorAxisChannel;
			// With Hall emulation, the encoder gets its offset and code. The check that a code is
			// present runs after they are copied and throws if none is given.
			if(TmlPar.HallEmulationPresent)
			{
				XilBYEncoderAxisHE enc = new XilBYEncoderAxisHE(EncPar);
				enc.MagneticOffset = (ushort)TmlPar.HallEmulationOffset;
				enc.SSEL_Code =	(ushort)TmlPar.HallEmulationCode;
				if(!TmlPar.HallEmulationCodePresent)
					throw new ApplicationException("Hall Emulation Code not provided in rpr for Mirror Encoder");

				mot = new FBTmlMirrorHE(module, enc);
			}
			else
			{
				IEncoder enc = new XilBYEncoderAxis(EncPar);
				mot = new FBTmlMirrorSIGNUM(module, enc);
			}
			fb = mot;
			// Setting the port here, before FillMotorTmlParameters, lets that method build the
			// transport on it.
			mot.Tml.TmlPort	= TmlPar.TmlPort;

		}

	}
}
