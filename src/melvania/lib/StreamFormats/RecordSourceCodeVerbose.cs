namespace melvania.lib.StreamFormats
{
    /// <summary>
    /// Source ids of the decoder's record statistics.
    /// </summary>
    public enum RecordSourceCodeVerbose : short
    {
        Unknown = 0,
        Raw = 2
    }
}
