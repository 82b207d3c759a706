namespace melvania.lib.Streaming
{
    /// <summary>
    /// Record types; scan tags (see RecTypes) are cast to this type as they are.
    /// </summary>
    public enum RecType
    {
        T_Comment = 0,
        T_C5Section = 500,
        T_CoilValue = 1400
    }
}
