/*
 * LVDS module type for this board, adding nothing to LVDSModule.
 */
namespace melvania.sc.HWCore
{
    public class BA83_C4_Module : LVDSModule
    {
        public BA83_C4_Module(IMCBspModule mbsp, BAVersion ver)
            : base(mbsp, ver)
        {
        }
    }
}
