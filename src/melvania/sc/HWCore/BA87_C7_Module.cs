/*
 * Board-bus module type that inherits all behaviour from BA_BBUS_Module.
 */
namespace melvania.sc.HWCore
{
    public class BA87_C7_Module : BA_BBUS_Module
    {
        public BA87_C7_Module(IMCBspModule mbsp, BAVersion ver)
            : base(mbsp, ver)
        {
        }
    }
}
