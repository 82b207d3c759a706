namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Values of the connected scanner that do not change while it stays connected.
    /// </summary>
    public struct ScannerConstants
    {
        public int scannerID;
        public string[] ScannerConfigs;
        public string DefaultScannerConfig;
        public bool ParkingPositionSpecified;
        public bool CameraSupported;
    }
}
