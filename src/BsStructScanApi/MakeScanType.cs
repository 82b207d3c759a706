/*
 * Plain holder of an RU_Algorithm choice, CentralDistance and SmoothLF.
 */
namespace BsStructScanApi
{
    public class MakeScanType
    {
        public RU_Algorithm Algorithm;
        public double CentralDistance;
        public int SmoothLF;
    }
}
