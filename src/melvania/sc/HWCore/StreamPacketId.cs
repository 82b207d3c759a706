namespace melvania.sc.HWCore
{
    /// <summary>
    /// The packet id a CBUS station's data carries in the ISO stream.
    /// </summary>
    public enum StreamPacketId
    {
        None,
        Inclinometer
    }
}
