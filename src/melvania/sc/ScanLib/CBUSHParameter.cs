namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A set point of a CBUS block, restored from the calibration file: the value is converted to
    /// the station's code and written to the station's parameter register Channel.
    /// </summary>
    public abstract class CBUSHParameter
    {
        public CBUSParams ID;
        public CBUSFunctionalBlock FB;
        public int Channel;
        public int Value;

        protected CBUSHParameter(CBUSParams id, CBUSFunctionalBlock fb, int channel)
        {
            ID = id;
            FB = fb;
            Channel = channel;
        }

        /// <summary>Lists the parameter in the manager's CBUS parameters under its ID.</summary>
        public void Register()
        {
            ModuleManager.Instance.GetCBUSParameters()[ID] = this;
        }

        public virtual void SoftSet(int value)
        {
            Value = value;
            FB.Station.WPRM(Channel, ToCode(value));
        }

        protected virtual int ToCode(int value)
        {
            return value;
        }

        protected static int Clamp(int value, int max)
        {
            return value < 0 ? 0 : value > max ? max : value;
        }
    }
}
