/*
 * Laser driver block built on FBLaser with no behaviour of its own.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_2F : FBLaser
    {
        public FBLaser_2F(CBUSStation st) : base(st)
        {
        }
    }
}
