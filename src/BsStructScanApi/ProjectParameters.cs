namespace BsStructScanApi
{
    /// <summary>
    /// Processing parameters of a project: version, resolve settings (CentralDistance in um) and
    /// the point filters.
    /// </summary>
    public class ProjectParameters
    {
        public int MajorVersion, MinorVersion;
        public string ProcessingClass;
        public bool SaveResolvedPoints;
        public ResolveAlgorithm Algorithm = ResolveAlgorithm.Chain;
        public double CentralDistance;
        public int SmoothLF = 1;
        public ProjectFiltersParameters Filters = new ProjectFiltersParameters();
    }
}
