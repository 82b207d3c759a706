namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A step fed by several MFCombinePoints; it ends when the last of them ends.
    /// </summary>
    public abstract class MFCollectResolvedPoints : MFProcessResolvedPoints
    {
        internal int Feeders;
    }
}
