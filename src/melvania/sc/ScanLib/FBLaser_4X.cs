/*
 * Laser driver block built on FBLaser with no behaviour of its own.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_4X : FBLaser
    {
        public FBLaser_4X(CBUSStation st) : base(st)
        {
        }
    }
}
