/*
 * A converter chain builder that adds nothing to FBADCChainBuilder.
 */
namespace melvania.sc.HWCore
{
    public class Ba8XC4ChainBuilder : FBADCChainBuilder
    {
        public Ba8XC4ChainBuilder(LVDSModule lvds) : base(lvds)
        {
        }
    }
}
