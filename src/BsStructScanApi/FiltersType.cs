namespace BsStructScanApi
{
    /// <summary>
    /// The filters in the XML form; the same properties as ProjectFiltersParameters.
    /// </summary>
    public class FiltersType : ProjectFiltersParameters
    {
    }
}
