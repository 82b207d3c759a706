using melvania.sc.HWCore;

namespace melvania.lib.RelPRV
{
    public partial class PrvDescription : IBY73ModuleDescription, IBA83ModuleDescription
    {
        public CONVMODE ConvMode => (CONVMODE)System.Enum.Parse(typeof(CONVMODE), Str());
    }
}
