namespace melvania.sc.HWCore
{
    /// <summary>
    /// The first BY board on the USB bus.
    /// </summary>
    public static class BYUSB0
    {
        /// <summary>
        /// The scanner id (the board's serial number), or -1 when no scanner is connected.
        /// </summary>
        public static int ScannerIdN
        {
            get { return USBDevice.Instance.Ready ? (int)new EmbUSB()[EMB.SERNUM] : -1; }
        }
    }
}
