/*
 * A converter chain builder that adds nothing to FBADCChainBuilder.
 */
namespace melvania.sc.HWCore
{
    public class Ba8XC5ChainBuilder : FBADCChainBuilder
    {
        public Ba8XC5ChainBuilder(LVDSModule lvds) : base(lvds)
        {
        }
    }
}
