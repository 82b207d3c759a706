/*
 * Laser driver block adding nothing beyond passing its station to FBLaser.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_3 : FBLaser
    {
        public FBLaser_3(CBUSStation st) : base(st)
        {
        }
    }
}
