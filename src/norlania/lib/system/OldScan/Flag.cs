namespace norlania.lib.system.OldScan
{
    /// <summary>
    /// Point flag bits beside the measurement values 1 and 2 of MFResolvedPoint.Flag.
    /// </summary>
    public enum Flag
    {
        AS_NOISE = 4,
        AS_CONTINUA = 8
    }
}
