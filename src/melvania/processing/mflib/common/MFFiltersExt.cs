/*
 * Wraps the filter settings that MFFiltering reads when checking points.
 */
using BsStructScanApi;

namespace melvania.processing.mflib.common
{
    public class MFFiltersExt
    {
        public ProjectFiltersParameters Filters = new ProjectFiltersParameters();
    }
}
