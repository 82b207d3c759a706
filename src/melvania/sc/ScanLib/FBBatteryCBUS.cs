/*
 * A CBUS functional block that only holds its station.
 */
namespace melvania.sc.ScanLib
{
    public class FBBatteryCBUS : CBUSFunctionalBlock
    {
        public FBBatteryCBUS(CBUSStation st) : base(st)
        {
        }
    }
}
