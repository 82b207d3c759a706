namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A step that takes the raw lines of a scan.
    /// </summary>
    public abstract class MFProcessCheckedPoint : MFProcess
    {
        public abstract void Process(MFPtsLine pts);
    }
}
