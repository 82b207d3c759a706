namespace melvania.sc.HWCore
{
    // Compiled with the 007 glob: TimeStamp is H4's.
    public partial class ModuleBase
    {
        public virtual TimeStamp PrepareForScan()
        {
            return TimeStamp.Zero;
        }
    }
}
