/*
 * RF module variant that builds two stations. The signal station gets an Si4133 synthesizer and a
 * modulation block with AM and FM sensitivity mask parameters. The heterodyne station gets a
 * second Si4133 synthesizer and two 6-bit gain blocks. Each synthesizer is initialised from the
 * same description that defines its station.
 */
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;

namespace melvania.sc.InitModules
{
	public class RF_Module_BR17 : RF_Module
	{
		/// <summary>
		/// Bit width of the AM and FM sensitivity mask parameters, set to 6 in the constructor.
		/// </summary>
		protected int modLevelBits;

		public RF_Module_BR17(CBUSMapper _map, IModuleDescription moddescr)
			: base(_map, moddescr)
		{
			this.modLevelBits = 6;
		}

		protected override void CreateRFSignal_BR(IStationDescription prm)
		{
			CBUSStation st = this.AddCBUS_Station(prm);
			// prm must implement IFSynthStationDescriptionEx, otherwise prmEx is null and
			// GetOscillators throws.
			IFSynthStationDescriptionEx prmEx = prm as IFSynthStationDescriptionEx;

			// The signal synthesizer takes the FSynthSig role and gets its oscillator list from
			// the extended description.
			var fs = new FsSi4133(st, FSynthRole.FSynthSig, prmEx.GetOscillators());
			this.InitFSynth(fs, prm as IFSynthStationDescription);

			this.manager.Fblocks.AddFunctionalBlock(FBRole.FSynthRFGen, fs);

			// Custom filter mode; both sensitivity parameters below address this block, at indices
			// 0 and 1.
			var modul = new FBModulation(st, ModulationFilterMode.Custom);
			this.manager.Fblocks.AddFunctionalBlock(FBRole.RFModulation, modul);

			//AM modulation sensitivity, 6 bit
			this.AddCBUSHParameter(new CbusPrmMask(CBUSParams.cp_AM_sens_0_47, modul, 0, this.modLevelBits));

			//FM modulation sensitivity, 6 bit
			this.AddCBUSHParameter(new CbusPrmMask(CBUSParams.cp_FM_sens_0_42k, modul, 1, this.modLevelBits));
		}

		protected override void CreateRFHeterodyne_BR(IStationDescription prm)
		{
			CBUSStation st = this.AddCBUS_Station(prm);
			// The same requirement as in the signal path applies: prm must implement
			// IFSynthStationDescriptionEx, or the GetOscillators call below fails.
			IFSynthStationDescriptionEx prmEx = prm as IFSynthStationDescriptionEx;

			FBIFGain igain = new FBGain_6b(st);
			this.AddCBUSHParameter(new FBIFGain.CbusPrmAMP(CBUSParams.cp_RF_gain, igain));
			this.manager.Fblocks.AddFunctionalBlock(FBRole.IFGain, igain);

			var fs = new FsSi4133(st, FSynthRole.FSynthHet2, prmEx.GetOscillators());
			this.manager.Fblocks.AddFunctionalBlock(FBRole.FSynthLocalOscA, fs);
			this.InitFSynth(fs, prm as IFSynthStationDescription);

			// The "_LF" suffix keeps this second gain block on the same station distinct from the
			// first. It is bound to cp_RF_gainA at index 0 and registered as IFBoardGain.
			var igainLF = new FBGain_6b(st, "_LF");
			this.AddCBUSHParameter(new FBIFGain.CbusPrmAMP(CBUSParams.cp_RF_gainA, igainLF, 0));
			this.manager.Fblocks.AddFunctionalBlock(FBRole.IFBoardGain, igainLF);

		}
	}
}
