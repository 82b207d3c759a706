using melvania.lib.HWEnv;
using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    // Needs IMCBspModule and LVDSModule (H4).
    public abstract partial class ScanStarterBase
    {
        protected void PrintLVDS(IMCBspModule mod)
        {
            if (mod == null || mod.LVDS == null)
                return;
            HWEnv.Log.WriteLine("LVDS {0}: {1}", mod.LVDS.Name, mod.LVDS.Version);
        }
    }
}
