namespace norlania.lib.math
{
    public static class DistUnits
    {
        /// <summary>
        /// Micrometres per unit of the given name; dflt for an unknown name (e.g. "auto").
        /// </summary>
        public static int GetUnit(string unitName, int dflt)
        {
            switch ((unitName ?? "").Trim().ToLowerInvariant())
            {
                case "um": return 1;
                case "mm": return 1000;
                case "cm": return 10000;
                case "m": return 1000000;
                case "in": return 25400;
                default: return dflt;
            }
        }
    }
}
