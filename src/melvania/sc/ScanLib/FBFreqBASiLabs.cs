namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Frequency control over a Silicon Labs synthesizer; Init registers it as the Freq block.
    /// </summary>
    public class FBFreqBASiLabs : AggregateFunctionalBlock, IFSynth
    {
        public override void Init()
        {
            manager.Fblocks.AddFunctionalBlock(FBRole.Freq, this);
            FBlockSInitialized = true;
        }

        public FSynthType GetFSynthType()
        {
            return FSynthType.BASiLab;
        }
    }
}
