namespace melvania.sc.HWCore
{
    /// <summary>
    /// Converter chain mode of a BA module; no member is 0 (0 means "not set").
    /// </summary>
    public enum CONVMODE
    {
        CHAIN_C7_FG = 1,
        CHAIN_C5,
        CHAIN_C4_REG,
        BA87,
        Match2048,
        Match1535,
        Match1023,
        Match0768
    }
}
