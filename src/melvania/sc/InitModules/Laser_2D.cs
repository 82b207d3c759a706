/*
 * Laser_2C variant that keeps the base station and block setup and replaces only the parameter
 * list, with four unconverted DAC parameters.
 */
namespace melvania.sc.InitModules
{
    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;

    public class Laser_2D : Laser_2C
    {
        public Laser_2D(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }

        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb)
        {
            // Unlike the other three, the VLa_Set address comes from QPAdr() instead of a
            // constant.
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.VLa_Set, lfb, QPAdr(), 16, 20));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.ILd_Set, lfb, 2));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.Pa_Set, lfb, 4, 21, 25));
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.Pb_Set, lfb, 5, 26, 30));

            
        }
    }


}
