namespace melvania.sc.HWCore
{
    /// <summary>
    /// The embedded (EMB) words of the communication module's USB controller.
    /// </summary>
    public enum EMB
    {
        isoGO,
        isoTST,
        MCBSPCSR,
        CBUSXMT,
        SERNUM,
        MODNUM,
        FLASHADDR,
        SSERNUM
    }
}
