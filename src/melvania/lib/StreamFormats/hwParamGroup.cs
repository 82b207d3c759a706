namespace melvania.lib.StreamFormats
{
    /// <summary>
    /// Hundreds digit of a scan tag.
    /// </summary>
    public enum hwParamGroup
    {
        CALIBRATIONS = 1
    }
}
