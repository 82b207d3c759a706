/*
 * Laser_2C variant with its own laser block, FBLaser_2F, and a shorter parameter list.
 */
namespace melvania.sc.InitModules {
    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;

    public class Laser_2F : Laser_2C
    {
        public Laser_2F(CBUSMapper _map, IModuleDescription moddescr)
            : base(_map, moddescr)
        {
        }
        protected override CBUSFunctionalBlock CreateFBLaser(CBUSStation qs)
        {
            return new FBLaser_2F(qs);
        }

        /// <summary>
        /// Only VLa_Set at address 7 and Pa_Set at address 4 are registered here; ILd_Set and
        /// Pb_Set are not.
        /// </summary>
        protected override void AddCBUSParameters(CBUSFunctionalBlock lfb)
        {
            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.VLa_Set, lfb, 7, 16, 20));

            AddCBUSHParameter(new CbusPrmDACNoConvert(CBUSParams.Pa_Set, lfb, 4, 21, 25));

        }
    }
}
