using melvania.lib.Interfaces;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Encoder of the BY Xilinx counter block (the pan output encoder of a hall-emulated TML pan).
    /// </summary>
    public interface IEncoderSF : IEncoder
    {
    }
}
