/*
 * Laser driver block that hands its station to FBLaser and changes nothing.
 */
namespace melvania.sc.ScanLib
{
    public class FBLaser_4 : FBLaser
    {
        public FBLaser_4(CBUSStation st) : base(st)
        {
        }
    }
}
