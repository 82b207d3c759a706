namespace BsStructScanApi
{
    /// <summary>
    /// Scanner id chosen for the emulated scanner.
    /// </summary>
    public static class SDKEmulation
    {
        public static int EmulationScannerID { get; set; }
    }
}
