/*
 * Board-bus module type that adds nothing to BA_BBUS_Module.
 */
namespace melvania.sc.HWCore
{
    public class BA88_C7_Module : BA_BBUS_Module
    {
        public BA88_C7_Module(IMCBspModule mbsp, BAVersion ver)
            : base(mbsp, ver)
        {
        }
    }
}
