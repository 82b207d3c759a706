namespace melvania.sc.HWCore
{
    /// <summary>
    /// A hardware module (a board) that functional blocks live on.
    /// </summary>
    public class ModuleBase
    {
        public string Name;
        public int MaintCode;

        public ModuleBase(string name)
        {
            Name = name;
        }

        public ModuleBase(string name, int maintCode) : this(name)
        {
            MaintCode = maintCode;
        }

        public virtual bool InitializeHardware()
        {
            return true;
        }

        public virtual TimeStamp PrepareForScan()
        {
            return TimeStamp.Zero;
        }
    }
}
