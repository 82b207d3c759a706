namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Store of calibration (RPR) files per scanner id.
    /// </summary>
    public interface ISPCRprProvider
    {
        /// <summary>
        /// Full path of the RPR stored for the id, null when none is stored.
        /// </summary>
        string GetRPR(string _id, out string _shortName);

        bool SetRPR(string _id, string _path);
    }
}
