namespace melvania.sc.ScanLib
{
    public enum FSynthRole
    {
        FSynthSig,
        FSynthHet2,
        Heterodyne
    }

    /// <summary>
    /// A frequency synthesizer on a CBUS station; m_DOsc holds the oscillator table of its
    /// station description.
    /// </summary>
    public abstract class FBFSynth : CBUSFunctionalBlock, IFSynth
    {
        public object m_DOsc;
        public readonly FSynthRole Role;

        protected FBFSynth(CBUSStation st, FSynthRole role) : base(st)
        {
            Role = role;
        }

        public abstract FSynthType GetFSynthType();
    }
}
