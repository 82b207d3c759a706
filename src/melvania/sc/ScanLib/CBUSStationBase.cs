namespace melvania.sc.ScanLib
{
    /// <summary>
    /// What every CBUS station reports: its board type id (a CBUS_ID value or a raw number).
    /// </summary>
    public class CBUSStationBase
    {
        public int CBUS_ID { get; set; } = -1;
    }
}
