namespace norlania.lib.math.scan
{
    public static class CalSecH
    {
        /// <summary>
        /// True when calibration runs before the scan section.
        /// </summary>
        public static bool Before(CalibrSect cs)
        {
            return (cs & CalibrSect.BEFORE) != 0;
        }
    }
}
