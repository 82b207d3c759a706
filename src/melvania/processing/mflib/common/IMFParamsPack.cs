namespace melvania.processing.mflib.common
{
    /// <summary>
    /// The parameters of one job that MFSubscene.BuildPack chains.
    /// </summary>
    public interface IMFParamsPack
    {
    }
}
