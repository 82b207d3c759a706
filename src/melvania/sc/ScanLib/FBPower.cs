namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The power supply processor; its station also switches the motor power of a DSP controller
    /// where the board supports one.
    /// </summary>
    public class FBPower : CBUSFunctionalBlock
    {
        public FBPower(CBUSStation st) : base(st)
        {
        }

        public override string Id
        {
            get { return string.Format("{0}.{1}", GetType().Name, Station.StationName); }
        }

        public virtual bool IsDspSupported()
        {
            return false;
        }
    }
}
