namespace melvania.sc.HWCore
{
    /// <summary>
    /// ADC inputs of the supply rails on the BW power and BX61 cross boards.
    /// </summary>
    public enum CygnalNameMapBW
    {
        VP12V = 12,
        VP3V = 13,
        VPCS = 17,
        VP5V = 18,
        VP24V = 14,
        VPCM = 15,
        VPCM11 = 16
    }
}
