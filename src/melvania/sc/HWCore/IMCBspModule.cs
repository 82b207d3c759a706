namespace melvania.sc.HWCore
{
    /// <summary>
    /// A communication module with a McBSP register map and an LVDS (converter) side.
    /// </summary>
    public interface IMCBspModule
    {
        MCBspRegistersBase Registers { get; }
        IMCBSPHelper MCBsp { get; }
        LVDSModule LVDS { get; set; }
        void InitSignals();
    }
}
