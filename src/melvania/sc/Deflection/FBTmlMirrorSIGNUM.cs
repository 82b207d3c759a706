/*
 * Mirror axis on a TML drive that takes any IEncoder and adds nothing to its base.
 */
using melvania.lib.Interfaces;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public class FBTmlMirrorSIGNUM : FBTmlMirrorBase
    {
        public FBTmlMirrorSIGNUM(ModuleBase m, IEncoder enc) : base(m, enc)
        {
        }
    }
}
