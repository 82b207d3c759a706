namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The frequency divider of the BT38 test board, clocked by the Silicon Labs synthesizer;
    /// Init registers it as the Freq block.
    /// </summary>
    public class FBFreqBT38 : AggregateFunctionalBlock, IFSynth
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
