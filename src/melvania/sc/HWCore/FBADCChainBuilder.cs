using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The converter chain of an LVDS module.
    /// </summary>
    public class FBADCChainBuilder : FunctionalBlock
    {
        public readonly LVDSModule LVDS;

        public FBADCChainBuilder(LVDSModule lvds)
        {
            LVDS = lvds;
        }
    }
}
