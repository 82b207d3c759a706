namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The frequency divider of the BT38 test board, clocked by the Silicon Labs synthesizer.
    /// </summary>
    public class FBFreqBT38 : FBFreqBASiLabs
    {
    }
}
