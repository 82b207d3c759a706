/*
 * Forwards the instrument's auto-start option to an optional module, treating an absent module as
 * auto-start disabled.
 */
namespace norlania.surphpc.model
{
    using norlania.surphpc.ispc;
    using norlania.lib.gen;
    using norlania.surphpc.media;
    using norlania.surphpc.registry;
    using norlania.lib.math;
    using norlania.lib.math.scan;
    using norlania.hwlib.module;
    using System.ServiceModel;
    using BsScanApi;

    #region Maintenance

    /// <summary>
    /// Implementation for instrument maintenance logic.
    /// </summary>
    public class SPCMaint : ISPCMaint
    {
        #region variables

        public ISPCMedia media;
        /// <summary>
        /// Module that holds the auto-start setting; it may be null, in which case setting the
        /// option does nothing and reading it reports false.
        /// </summary>
        public IModuleBB23 bb23;

        #endregion

        public void WriteDiagnostics()
        {
        }

        #region Locking

        #region MiscOptions
        public void SetAutoStart(bool autoStart)
        {
            if (bb23 != null)
                bb23.SetAutoStart(autoStart);
        }

        public bool GetAutoStart()
        {
            // With no module, false is returned, so a read never throws.
            return bb23 != null ? bb23.GetAutoStart() : false;
        }
        #endregion

        #endregion
    }
    #endregion
}
