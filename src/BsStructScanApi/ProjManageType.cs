/*
 * Plain holder of the single SaveResolvedPoints flag.
 */
namespace BsStructScanApi
{
    public class ProjManageType
    {
        public bool SaveResolvedPoints;
    }
}
