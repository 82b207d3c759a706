namespace melvania.sc.HWCore
{
    /// <summary>
    /// A CBUS station address, as the data-stream lists hold it.
    /// </summary>
    public enum CBUS_A : int
    {
    }
}
