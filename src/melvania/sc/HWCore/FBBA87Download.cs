using melvania.sc.ScanLib;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The CBUS station that loads a BA87 converter's code.
    /// </summary>
    public class FBBA87Download : CBUSFunctionalBlock
    {
        public FBBA87Download(CBUSStation st) : base(st)
        {
        }
    }
}
