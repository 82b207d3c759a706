namespace melvania.sc.HWCore
{
    /// <summary>
    /// Command code of a CBUS frame (address, command, P0, P1).
    /// </summary>
    public enum CBUS_CMD
    {
        RUN = 0x01,
        RDAT = 0x02,
        RPRM = 0x03,
        WPRM = 0x04,
        CBUS_PWR_DSB = 0x10,
        CBUS_PWR_OUTENB = 0x11,
        CBUS_PWR_PWMENABLE = 0x12
    }
}
