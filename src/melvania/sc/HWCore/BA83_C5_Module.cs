/*
 * LVDS module type for this board, with no behaviour of its own.
 */
namespace melvania.sc.HWCore
{
    public class BA83_C5_Module : LVDSModule
    {
        public BA83_C5_Module(IMCBspModule mbsp, BAVersion ver)
            : base(mbsp, ver)
        {
        }
    }
}
