namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The buzzer of the power board, sounding while the laser is on.
    /// </summary>
    public class FBAudioIndicator : CBUSFunctionalBlock
    {
        public const int PRM_SOUND = 0x1B;
        private bool m_State;

        public FBAudioIndicator(CBUSStation st) : base(st)
        {
        }

        public bool State
        {
            get { return m_State; }
            set
            {
                Station.WPRM(PRM_SOUND, value ? 1 : 0);
                m_State = value;
            }
        }
    }
}
