/*
 * Laser driver block that hands its station to FBLaser and changes nothing.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_2E : FBLaser
    {
        public FBLaser_2E(CBUSStation st) : base(st)
        {
        }
    }
}
