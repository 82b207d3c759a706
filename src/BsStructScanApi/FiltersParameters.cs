namespace BsStructScanApi
{
    /// <summary>
    /// The XML form of the project parameters.
    /// </summary>
    public class FiltersParameters
    {
        public FiltersParametersVersion Version;
        public string ProcessingClass;
        public ProjManageType ProjectManage;
        public MakeScanType MakeScan;
        public FiltersType Filters;
    }
}
