namespace melvania.sc.HWCore
{
    /// <summary>
    /// ADC inputs of the power boards with a DSP motor supply (BW63/BW64).
    /// </summary>
    public enum CygnalNameMapDsp
    {
        VPCM11 = 1,
        VPCS = 2,
        VPCM2 = 3,
        IPCS = 4,
        VPCS2 = 5,
        VP12V = 6,
        VP12V2 = 7,
        IP12V = 8,
        IP12V2 = 9
    }
}
