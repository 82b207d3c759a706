namespace melvania.sc.HWCore
{
    /// <summary>
    /// Board type id a CBUS station reports. Stations without a name here come from the
    /// calibration file as raw numbers (60, 61, 75, 83, 87, 93, 130, 131).
    /// </summary>
    public enum CBUS_ID
    {
        S1NC = 1,
        BW58B_GEN_ID,
        BW58B_Audio_ID,
        BX58_RedDr_1,
        BX58_RedDrHW_1,
        BX61_Front_2,
        BX61_Rear_2,
        BX61_Dye_2,
        BX61_Dye_2a,
        CBUSDID_BV61,
        CBUSDID_BV62,
        CBUSDID_BW63,
        CBUSDID_BW64,
        CBUSDID_BX61,
        CBUSDID_CROSS_REM_LOAD_BX61,
        CBUSDID_CROSS_REM_LOAD_PICO,
        CBUSDID_CROSS_REM_LOAD_BV70,
        CBUSDID_CROSS_REM_LOAD_ND,
        CBUSDID_CROSS_REM_LOAD_BX61_VPCM01,
        CBUSDID_CROSS_REM_LOAD_PICO_VPCM01
    }
}
