/*
 * Synthesizer block that stores the oscillator object it is given in m_DOsc and reports its type
 * as BASiLab.
 */
namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The Silicon Labs Si4133 synthesizer.
    /// </summary>
    public class FsSi4133 : FBFSynth
    {
        public FsSi4133(CBUSStation st, FSynthRole role, object osc) : base(st, role)
        {
            m_DOsc = osc;
        }

        public override FSynthType GetFSynthType()
        {
            return FSynthType.BASiLab;
        }
    }
}
