using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Encoder settings of one axis, filled from its description by the deflection builders.
    /// </summary>
    public class CommonEncoderParameters
    {
        public string Name;
        public int Channel;
        public uint EncCircle;
        public double EncoderDivider;
        public ushort XilDivider;
        public bool SecondaryEncoderEnabled;
        public bool DataPacketsP;
        public bool EnableIndex;
        public uint GearBox;
        public double TmlCircle;
        public IMCBspModule CommunicationModule;
    }
}
