/*
 * Reports a fixed interface version number to callers through a WCF service contract.
 */
using System.ServiceModel;
using norlania.surphpc.ispc;

namespace norlania.surphpc.model
{
    /// <summary>
    /// Single instance mode makes one object serve every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SurphaserVersionReporter : ISurphaserVersionReporter
    {
        public int InterfaceVersion()
        {
            return 14;
        }
    }
}
