using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Xilinx encoder channel with hall sensor emulation: magnetic offset and sensor select code.
    /// </summary>
    public class XilBYEncoderAxisHE : XilBYEncoderAxis
    {
        public ushort MagneticOffset;
        public ushort SSEL_Code;

        public XilBYEncoderAxisHE(CommonEncoderParameters par) : base(par)
        {
        }
    }
}
