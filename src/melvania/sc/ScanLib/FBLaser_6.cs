/*
 * Laser driver block that only passes its CBUS station to FBLaser.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_6 : FBLaser
    {
        public FBLaser_6(CBUSStation st) : base(st)
        {
        }
    }
}
