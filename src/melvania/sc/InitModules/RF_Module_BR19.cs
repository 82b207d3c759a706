/*
 * BR17B variant that sets modLevelBits to 7 in its constructor. It builds its heterodyne station
 * with two FBGain_7b gain blocks and an FsSi4133 block, each registered under its own role on that
 * one station.
 */
namespace melvania.sc.InitModules
{
    using melvania.lib.Interfaces;
    using melvania.lib;
    using melvania.sc.ScanLib;

    public class RF_Module_BR19 : RF_Module_BR17B
    {
        public RF_Module_BR19(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
            modLevelBits = 7; //подключаем 2 блока по 7 бит
        }

        protected override void CreateRFHeterodyne_BR(IStationDescription prm)
        {
            CBUSStation station = AddCBUS_Station(prm);
            // prm must implement IFSynthStationDescriptionEx; otherwise prmex is null and the
            // GetOscillators call below throws NullReferenceException.
            IFSynthStationDescriptionEx prmex = prm as IFSynthStationDescriptionEx;

            FBIFGain fb_heta_gain = new FBGain_7b(station);
            AddCBUSHParameter(new FBIFGain.CbusPrmAMP(CBUSParams.IFGenGain, fb_heta_gain ));
            manager.Fblocks.AddFunctionalBlock(FBRole.RF_Level, fb_heta_gain);

            FBFSynth het1_fbsynt = new FsSi4133(station, FSynthRole.Heterodyne, prmex.GetOscillators());
            manager.Fblocks.AddFunctionalBlock(FBRole.RF_Synt, het1_fbsynt);
            InitFSynth(het1_fbsynt, prm as IFSynthStationDescription);

            // The second gain block is told apart by its "_LF" argument, and its parameter passes
            // an extra 0.
            FBIFGain fb_heta_LFgain = new FBGain_7b(station, "_LF");
            AddCBUSHParameter(new FBIFGain.CbusPrmAMP(CBUSParams.IFGenLFGain, fb_heta_LFgain, 0));
            manager.Fblocks.AddFunctionalBlock(FBRole.RF_LFGain, fb_heta_LFgain);
        }

    }

}
