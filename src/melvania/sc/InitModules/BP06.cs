/*
 * Builds the hardware objects for a set of boards while the system starts up. FBFreq_Builder finds
 * the synthesizer block already registered under FBRole.Freq and creates a matching frequency
 * block. Each BY-series builder parses the board version, creates the board module, registers it
 * inside a communication block and adds it to the manager. Module_BA83 gets the communication
 * block from the manager and uses its digital interface. It picks an LVDS module and an ADC chain
 * builder from the conversion mode and the board version, then registers a main generator and a
 * data block. BW58 fills a power station with a temperature sensor, a fan and three ADC channels.
 */
using System;
using System.Collections;
using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
namespace melvania.sc.InitModules
{
	/// <summary>
	/// This file contents FB for BP06/BP06R
	/// </summary>

	#region FBFreqBuilder

	/// <summary>
	/// Frequency Control for BP06
	/// </summary>
	public class FBFreq_Builder : FunctionalBlockBuilder
	{
		/// <summary>
		/// Defaults to true but is replaced by the description's Enabled flag in the constructor.
		/// </summary>
		private bool enable = true;

		public FBFreq_Builder(ModuleManager mm, IFBlock descr)
			: base(mm, descr)
		{
			enable = descr.Enabled;
		}

		/// <summary>
		/// Throws if a synthesizer other than BASiLab is registered, but does nothing if no block
		/// is registered under FBRole.Freq at all.
		/// </summary>
		public override void InstantiateFB()
		{
			AggregateFunctionalBlock _fblock = null;
			FBCommunicationModule comm = manager.GetCommunicationModule();
			IMCBspModule mo = comm.m_digital;

			// Create FBFreqBASiLabs class.
			IFSynth synth = (IFSynth)manager.Fblocks[FBRole.Freq];
			if (synth != null)
			{
				FSynthType tp = synth.GetFSynthType();
				if (tp == FSynthType.BASiLab)
				{
					_fblock = new FBFreqBASiLabs();
				}
				else
				{
					throw new ApplicationException("Unsupported Signal generator");
				}
			}

			// Init only if fblock was created
			if (_fblock != null)
			{
				// The flag is set before Init so that Init already sees the enabled state.
				_fblock.FBlockEnabled = enable;
				_fblock.Init();
			}
		}
	}

	#endregion

    #region ModuleBuilder
    
    public class Module_BY73 : ModuleBuilder
    {
        public Module_BY73(IModuleDescription moddescr) : base(moddescr) { }

        public override void InitModule()
        {
            // A description of the wrong type fails at this cast with InvalidCastException, so the
            // null check below only catches a missing description.
            IBY73ModuleDescription descr = (IBY73ModuleDescription)this.ModuleDescription;

            if (descr == null)
            {
                throw new ApplicationException("Invalid ModuleDescriptor in Module_BY71");
            }

            // Enum.Parse throws ArgumentException when BoardVer matches no BY73Version name, so
            // the module is never built.
            BY73Version v = (BY73Version)Enum.Parse(typeof(BY73Version), descr.BoardVer);
            BY73AModule module = new BY73AModule(v, descr.MaintCode);
            this._interfaceModule = module;

            // The board module is passed twice because module and _interfaceModule refer to the
            // same object at this point.
            FBCommunicationModule commBlock = new FBCommunicationModule(
                module, this._interfaceModule);
            manager.Fblocks.AddFunctionalBlock(FBRole.CommunicationModule, commBlock);

            // The module is added to the manager only after its communication block is registered.
            manager.Add(this._interfaceModule);
        }
    }

    public class Module_BY73B : ModuleBuilder
    {
        public Module_BY73B(IModuleDescription moddescr) : base(moddescr) { }

        public override void InitModule()
        {
            IBY73ModuleDescription descr = (IBY73ModuleDescription)this.ModuleDescription;

            if (descr == null)
            {
                throw new ApplicationException("Invalid ModuleDescriptor in Module_BY73B");
            }

            BY73Version v = (BY73Version)Enum.Parse(typeof(BY73Version), descr.BoardVer);
            BY73BModule module = new BY73BModule(v, descr.MaintCode);
            this._interfaceModule = module;

            FBCommunicationModule commBlock = new FBCommunicationModule(
                module, this._interfaceModule);
            manager.Fblocks.AddFunctionalBlock(FBRole.CommunicationModule, commBlock);

            manager.Add(this._interfaceModule);
        }
    }


	/// <summary>
	/// Follows the same steps as Module_BY73 but builds a BY74AModule, and it still reads an
	/// IBY73ModuleDescription.
	/// </summary>
	public class Module_BY74A : ModuleBuilder
	{
		public Module_BY74A(IModuleDescription moddescr)
			: base(moddescr)
		{
		}

		public override void InitModule()
		{
			IBY73ModuleDescription descr = (IBY73ModuleDescription)this.ModuleDescription;

			if (descr == null)
			{
				throw new ApplicationException("Invalid ModuleDescriptor in Module_BY74A");
			}

			BY73Version v = (BY73Version)Enum.Parse(typeof(BY73Version), descr.BoardVer);
			BY74AModule module = new BY74AModule(v, descr.MaintCode);
			this._interfaceModule = module;

			FBCommunicationModule commBlock = new FBCommunicationModule(
				module, this._interfaceModule);
			manager.Fblocks.AddFunctionalBlock(FBRole.CommunicationModule, commBlock);

			manager.Add(this._interfaceModule);
		}
	}

	/// <summary>
	/// Follows the same steps as Module_BY73 but builds a BY76AModule from an
	/// IBY73ModuleDescription.
	/// </summary>
	public class Module_BY76 : ModuleBuilder
	{
		public Module_BY76(IModuleDescription moddescr)
			: base(moddescr)
		{
		}

		public override void InitModule()
		{
			IBY73ModuleDescription descr = (IBY73ModuleDescription)this.ModuleDescription;

			if (descr == null)
			{
				throw new ApplicationException("Invalid ModuleDescriptor in Module_BY74A");
			}

			BY73Version v = (BY73Version)Enum.Parse(typeof(BY73Version), descr.BoardVer);
			BY76AModule module = new BY76AModule(v, descr.MaintCode);
			this._interfaceModule = module;

			FBCommunicationModule commBlock = new FBCommunicationModule(
				module, this._interfaceModule);
			manager.Fblocks.AddFunctionalBlock(FBRole.CommunicationModule, commBlock);

			manager.Add(this._interfaceModule);
		}
	}

	/// <summary>
	/// Follows the same steps as Module_BY73 but builds a BY73CModule.
	/// </summary>
	public class Module_BY73C : ModuleBuilder
	{
		public Module_BY73C(IModuleDescription moddescr)
			: base(moddescr)
		{
		}

		public override void InitModule()
		{
			IBY73ModuleDescription descr = (IBY73ModuleDescription)this.ModuleDescription;

			if (descr == null)
			{
				throw new ApplicationException("Invalid ModuleDescriptor in Module_BY73C");
			}

			BY73Version v = (BY73Version)Enum.Parse(typeof(BY73Version), descr.BoardVer);
			BY73CModule module = new BY73CModule(v, descr.MaintCode);
			this._interfaceModule = module;

			FBCommunicationModule commBlock = new FBCommunicationModule(
				module, this._interfaceModule);
			manager.Fblocks.AddFunctionalBlock(FBRole.CommunicationModule, commBlock);

			manager.Add(this._interfaceModule);
		}
	}
	#endregion

	#region BA Module

	/// <summary>
	/// Baseline Controller
	/// BA78/82/83、C4/FG、C7/FG に対応
	/// </summary>
	public class Module_BA83 : ModuleBuilder
	{
		public Module_BA83(IModuleDescription moddescr)
			: base(moddescr)
		{
		}

		public override void InitModule()
		{
			IBA83ModuleDescription descr = (IBA83ModuleDescription)this.ModuleDescription;

			if (descr == null)
			{
				throw new ApplicationException("Invalid ModuleDescriptor in Module_BA83");
			}

			// The digital interface taken from the communication block is passed to every LVDS
			// module and to the main generator below.
			FBCommunicationModule commModule = manager.GetCommunicationModule();
			IMCBspModule mbsp = commModule.m_digital;
			BAVersion ver = (BAVersion)Enum.Parse(typeof(BAVersion), descr.BoardVer);
			LVDSModule lvdsmodule = null;


			FBADCChainBuilder adcMan = null;

			// CHAIN_C7_FG accepts BA83C–F and BA87A–F. CHAIN_C5 also accepts BA78, BA82C, BA83B
			// and BA83G, but builds a different module and builder for them. CHAIN_C4_REG accepts
			// any version. For example, CHAIN_C5 with BA82C yields BA83_C5_Module and
			// Ba8XC5ChainBuilder.
			switch (descr.ConvMode)
			{
				case CONVMODE.CHAIN_C7_FG:
					switch (ver)
					{
						case BAVersion.BA83C:
						case BAVersion.BA83D:
						case BAVersion.BA83E:
						case BAVersion.BA83F:
						case BAVersion.BA87A:
						case BAVersion.BA87B:
						case BAVersion.BA87C:
						case BAVersion.BA87D:
						case BAVersion.BA87E:
						case BAVersion.BA87F:
							lvdsmodule = new BA87_C7_Module(mbsp, ver);
							this._interfaceModule = lvdsmodule;
							break;
						default:
							// This throws a plain Exception, not an ApplicationException, so a
							// handler that catches only ApplicationException will not stop it.
							throw new Exception(string.Format("Not supported BA C7 version: {0}", ver));
					}
					// lvdsmodule is never null here, because every version the inner switch does
					// not match throws.
					adcMan = new BA87_C7_ChainBuilder(lvdsmodule);
					break;
				case CONVMODE.CHAIN_C5:
					switch (ver)
					{
						case BAVersion.BA83C:
						case BAVersion.BA83D:
						case BAVersion.BA83E:
						case BAVersion.BA83F:
						case BAVersion.BA87A:
						case BAVersion.BA87B:
						case BAVersion.BA87C:
						case BAVersion.BA87D:
						case BAVersion.BA87E:
						case BAVersion.BA87F:
							lvdsmodule = new BA87_C5_Module(mbsp, ver); 
							adcMan = new BA87_C5_ChainBuilder(lvdsmodule);
							break;
						case BAVersion.BA78:
						case BAVersion.BA82C:
						case BAVersion.BA83B:
						case BAVersion.BA83G:
							lvdsmodule = new BA83_C5_Module(mbsp, ver);
							adcMan = new Ba8XC5ChainBuilder(lvdsmodule);
							break;
						default:
							throw new Exception(string.Format("Not supported BA C5 version: {0}", ver));
					}
					// Both C5 branches set lvdsmodule, so the interface module is assigned once
					// after the inner switch.
					this._interfaceModule = lvdsmodule;
					break;
				case CONVMODE.CHAIN_C4_REG:
					// Unlike the other modes, C4 does not check the board version.
					lvdsmodule = new BA83_C4_Module(mbsp, ver);
					this._interfaceModule = lvdsmodule;
					adcMan = new Ba8XC4ChainBuilder(lvdsmodule);
					break;
				default:
					throw new ApplicationException(string.Format("Unsupported ConvolutionMode in Module_BA83.InitModule: {0}", descr.ConvMode));
			}
			// Fcrystal comes from the same description object as descr; it is cast again rather
			// than reusing descr.
			FunctionalBlock mc = new FBMainGenerator(mbsp, ((IBA83ModuleDescription)this.ModuleDescription).Fcrystal, this._interfaceModule);
			manager.Fblocks.AddFunctionalBlock(FBRole.MainGenerator, mc);
			// The chain builder chosen in the switch is registered under the Data role.
			manager.Fblocks.AddFunctionalBlock(FBRole.Data, adcMan);

			manager.Add(this._interfaceModule);
		}
	}

	#endregion

	#region Power Supply
    
    /// <summary>
    /// class for a BW58 module that consists of PBSP
    /// </summary>
    public class BW58 : CBUSModuleBuilder
    {
        public BW58(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {}

        /// <summary>
        /// The "PWR" station is registered on the bus first, because the sensor, the fan and the
        /// ADC channels all attach to it.
        /// </summary>
        protected override void CreateStations(IProcessorDescr ProcessorDescr)
        {
            IStationDescription st = ProcessorDescr.GetStation("PWR");
            CBUSStation cbusSt = AddCBUS_Station(st);

            // Create TS_P_tP
            CreateTSPtP(cbusSt, st, 0, 0);

            // Create Fan
            CreateFan(st, cbusSt);

            // Create Power Supply
            Hashtable opt = st.ADC10Parameters();
            // Channels 12 and 13 are voltages with factors 0.000192 and 0.001192. Channel 6, added
            // below as a current, uses the same factor as channel 12.
            Cygnal.AddU(new CygnalADC10("BW58", cbusSt, opt, 12, 0.000192, 0, 0));
            Cygnal.AddU(new CygnalADC10("BW58", cbusSt, opt, 13, 0.001192, 0, 0));
            Cygnal.AddI(new CygnalADC10("BW58", cbusSt, opt, 6, 0.000192, 0, 0));
        }

        /// <summary>
        /// This is virtual so that a derived builder can replace how the fan is created on the same
        /// station.
        /// </summary>
        protected virtual void CreateFan(IStationDescription isd, CBUSStation st)
        {
            FBFan.Create(isd, st);
        }
    }
	#endregion
}
