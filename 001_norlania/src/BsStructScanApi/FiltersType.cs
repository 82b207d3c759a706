namespace BsStructScanApi
{
    /// <summary>
    /// The filters in the XML form; the same properties as ProjectFiltersParameters.
    /// </summary>
    public class FiltersType
    {
        public bool UseMinAmp { get; set; }
        public bool UseMaxAmp { get; set; }
        public bool UseMinDist { get; set; }
        public bool UseMaxDist { get; set; }
        public bool UseIncAngle { get; set; }
        public bool UseGapWidth { get; set; }
        public bool UseMinAreaSize { get; set; }
        public double GapWidth { get; set; }
        public double IncidenceAngle { get; set; }
        public double MinDist { get; set; }
        public double MaxDist { get; set; }
        public double MinAmp { get; set; }
        public double MaxAmp { get; set; }
        public double MinAreaSize { get; set; }
    }
}
