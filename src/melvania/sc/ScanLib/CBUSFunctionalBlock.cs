namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A functional block served by one CBUS station.
    /// </summary>
    public class CBUSFunctionalBlock : FunctionalBlock
    {
        public CBUSStation Station;

        public CBUSFunctionalBlock(CBUSStation st)
        {
            Station = st;
        }
    }
}
