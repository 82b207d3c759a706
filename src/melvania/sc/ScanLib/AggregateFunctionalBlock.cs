namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A functional block built from other blocks rather than from one station or module.
    /// </summary>
    public class AggregateFunctionalBlock : FunctionalBlock
    {
    }
}
