/*
 * Plain holder of a major and minor version number.
 */
namespace BsStructScanApi
{
    public class FiltersParametersVersion
    {
        public int Major, Minor;
    }
}
