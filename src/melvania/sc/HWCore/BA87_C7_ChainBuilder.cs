/*
 * ADC chain builder type with no changes to FBADCChainBuilder.
 */
namespace melvania.sc.HWCore
{
    public class BA87_C7_ChainBuilder : FBADCChainBuilder
    {
        public BA87_C7_ChainBuilder(LVDSModule lvds) : base(lvds)
        {
        }
    }
}
