using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// TML pan with a hall-emulated input encoder and a separate output encoder.
    /// </summary>
    public class FBTmlPanHE : FBTmlPanBase
    {
        public FBTmlPanHE(ModuleBase m, XilBYEncoderAxisHE input, IEncoderSF output) : base(m, input, output)
        {
        }
    }
}
