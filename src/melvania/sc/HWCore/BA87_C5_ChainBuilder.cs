/*
 * ADC chain builder for an LVDS module, adding nothing to its base.
 */
namespace melvania.sc.HWCore
{
    public class BA87_C5_ChainBuilder : FBADCChainBuilder
    {
        public BA87_C5_ChainBuilder(LVDSModule lvds) : base(lvds)
        {
        }
    }
}
