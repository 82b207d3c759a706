/*
 * Laser driver block that only passes its CBUS station to FBLaser.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_1 : FBLaser
    {
        public FBLaser_1(CBUSStation st) : base(st)
        {
        }
    }
}
