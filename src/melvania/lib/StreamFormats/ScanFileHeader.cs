namespace melvania.lib.StreamFormats
{
    public static class ScanFileHeader
    {
        public const double PanUnitsPerDegree = 268435456.0 / 360;
    }
}
