namespace norlania.lib.math.scan
{
    using System.Runtime.Serialization;

    using melvania.lib.Interfaces;
    using JetBrains.Annotations;

    /// <summary>
    /// Parameters of a scan mode
    /// </summary>
    [DataContract]
    public class ScanModeParams
    {
        /// <summary>
        /// Backing field for ScanRegions; ScanModeParams.Clone copies the array rather than sharing
        /// it.
        /// </summary>
        private double[] m_ScanRegion;

        [DataMember]
        public bool IsPreview { get; set; }

        [DataMember]
        public string UserModeName { get; set; }

        [DataMember]
        public string UserModeKey { get; set; }

        [DataMember]
        public double HDens { get; set; }

        [DataMember]
        public double VDens { get; set; }

        [DataMember]
        public ConfigModeParams ConfigData { get; set; }

        [DataMember]
        public string ConfigurationName { get; set; }

        [DataMember]
        public bool SavePrecomputedStream { get; set; }

        [DataMember]
        public double[] ScanRegions
        {
            get { return m_ScanRegion; }
            set { m_ScanRegion = value; }
        }

        public ScanModeParams()
        {
        }

        [DataMember]
        public bool AllowToTakeColor { get; set; }

        [DataMember]
        public CameraParams ScanCameraParameters { get; set; }

        /// <summary>
        /// Clone the current scan parameters (or the input ones if there are none)
        /// and take densities, preview flag and user mode name from the input
        /// </summary>
        [NotNull]
        public static ScanModeParams CloneScanModeParams([NotNull] ScanModeParams _curScan, [NotNull] ScanModeParams _in)
        {
            ScanModeParams res;
            // Uses the current scan as the base when there is one, while the densities, preview
            // flag and user mode name always come from _in.
            if (_curScan != null)
                res = _curScan.Clone();
            else
                res = _in.Clone();
            res.HDens = _in.HDens;
            res.VDens = _in.VDens;
            res.IsPreview = _in.IsPreview;
            res.UserModeName = _in.UserModeName;
            return res;
        }

        [NotNull]
        public ScanModeParams Clone()
        {
            // MemberwiseClone shares reference members, so the arrays and camera parameters are
            // copied explicitly below.
            ScanModeParams res = (ScanModeParams)MemberwiseClone();
            if (ScanRegions != null)
                res.ScanRegions = (double[])ScanRegions.Clone();
            // ConfigData is a struct, so the clone holds its own copy.
            res.ConfigData = ConfigData;
            if (ScanCameraParameters != null)
                res.ScanCameraParameters = ScanCameraParameters.Clone();
            return res;
        }
    }
}
