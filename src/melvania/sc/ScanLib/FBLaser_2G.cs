/*
 * Laser driver block that only passes its CBUS station to FBLaser.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_2G : FBLaser
    {
        public FBLaser_2G(CBUSStation st) : base(st)
        {
        }
    }
}
