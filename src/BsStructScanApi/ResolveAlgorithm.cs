namespace BsStructScanApi
{
    /// <summary>
    /// Standard resolves each point on its own (Direct); Chain follows the phase track along the
    /// line (Heuristic1D).
    /// </summary>
    public enum ResolveAlgorithm
    {
        Standard,
        Chain,
        Direct = Standard,
        Heuristic1D = Chain
    }
}
