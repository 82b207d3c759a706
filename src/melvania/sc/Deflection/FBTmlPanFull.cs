using melvania.lib.Interfaces;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// TML pan with one full encoder, input and output at once.
    /// </summary>
    public class FBTmlPanFull : FBTmlPanBase
    {
        public FBTmlPanFull(ModuleBase m, IEncoder enc) : base(m, enc, enc)
        {
        }
    }
}
