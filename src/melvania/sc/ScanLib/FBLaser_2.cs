/*
 * Laser driver block adding nothing beyond passing its station to FBLaser.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_2 : FBLaser
    {
        public FBLaser_2(CBUSStation st) : base(st)
        {
        }
    }
}
