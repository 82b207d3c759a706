namespace BsStructScanApi
{
    /// <summary>
    /// Point filters, each used only with its Use flag: distances and gap width in metres,
    /// amplitudes 16-bit, incidence angle in degrees, area size in points.
    /// </summary>
    public class ProjectFiltersParameters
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
