namespace norlania.surphpc.model
{
    /// <summary>
    /// Process-wide flags of the Surphaser server host.
    /// </summary>
    public static class SurphaserServerHelper
    {
        /// <summary>
        /// Set when a client asks the server to shut down.
        /// </summary>
        public static bool ExitFlag;
    }
}
