/*
 * Mirror axis that requires a hall-emulated Xilinx BY encoder channel.
 */
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public class FBTmlMirrorHE : FBTmlMirrorBase
    {
        public FBTmlMirrorHE(ModuleBase m, XilBYEncoderAxisHE enc) : base(m, enc)
        {
        }
    }
}
