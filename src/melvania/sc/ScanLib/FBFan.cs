/*
 * Fan blocks switch by writing 1 or 0 to PRM_FAN plus their index, so the motor fan uses 0x1C and
 * the optical fan uses 0x1D. Create skips a fan missing from the description. A fan that is
 * present takes the description's enabled flag and is registered under its role with the module
 * manager.
 */
namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A fan switched by its station. Create registers one block for each fan the station's
    /// description names ("MotorFan", "OpticalFan").
    /// </summary>
    public class FBFan : CBUSFunctionalBlock, IFan
    {
        public const int PRM_FAN = 0x1C;
        public readonly int Index;
        private bool m_State;

        public FBFan(CBUSStation st, int index) : base(st)
        {
            Index = index;
        }

        public bool State
        {
            get { return m_State; }
            set
            {
                Station.WPRM(PRM_FAN + Index, value ? 1 : 0);
                // The cached state changes only after the write, so a throwing WPRM leaves it as
                // it was.
                m_State = value;
            }
        }

        public static void Create(IStationDescription isd, CBUSStation st)
        {
            Create(isd, st, "MotorFan", FBRole.MotorFan, 0);
            Create(isd, st, "OpticalFan", FBRole.OpticalFan, 1);
        }

        private static void Create(IStationDescription isd, CBUSStation st, string fbName, FBRole role, int index)
        {
            IFBDescription fbd = isd.GetFBDescription(fbName);
            if (fbd == null)
                return;
            FBFan fan = new FBFan(st, index);
            fan.FBlockEnabled = fbd.Enabled;
            ModuleManager.Instance.Fblocks.AddFunctionalBlock(role, fan);
        }
    }
}
