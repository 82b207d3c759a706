namespace melvania.sc.HWCore
{
    /// <summary>
    /// The McBSP SPI port of a communication module: 16-bit words at register addresses.
    /// </summary>
    public interface IMCBSPHelper
    {
        ushort SpiRead(int addr);
        bool SpiWrite(int addr, int data);
        void DumpReg();
    }
}
