namespace melvania.sc.HWCameras
{
    /// <summary>
    /// One camera of the camera set as the calibration file describes it.
    /// </summary>
    public class USBCameraData
    {
        public string Type { get; set; }
        public double HAngle { get; set; }
        public double DirAngle { get; set; }
    }
}
