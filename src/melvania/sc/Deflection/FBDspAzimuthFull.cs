/*
 * Concrete azimuth motor that adds no behaviour of its own: construction passes both encoders
 * straight to the shared base, where all motion and index logic lives.
 */
namespace melvania.sc.Deflection
{

    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.lib.HWEnv;

    public class FBDspAzimuthFull : FBDspAzimuthBase
    {
        #region Constructor

        /// <summary>
        /// Azimuth motor constructor.
        /// </summary>
        public FBDspAzimuthFull(ModuleBase m, IEncoder _ctr, IEncoder ctrOutput)
            : base(m, _ctr, ctrOutput)
        { }

        #endregion
    }
}
