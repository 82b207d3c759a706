namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Key of a block in FBlockCollection. Power, FBPower and FB_POWER name one role; Laser (the
    /// aggregate) and FBLaser (the driver) are two.
    /// </summary>
    public enum FBRole
    {
        Laser,
        FBLaser,
        Power,
        FBPower = Power,
        FB_POWER = Power,
        Deflection,
        FB_RAW_DEFLECTION,
        DspController,
        Mirror,
        Pan,
        CommunicationModule,
        ADC_Scint,
        AxisXPositionControl,
        BA87DownloadFromCBUS,
        CBUSDataStream,
        ChainController,
        CrystalGen,
        Data,
        FBAPD_Shutter,
        FBAudioIndicator,
        FBBattery,
        FBLaserShutter,
        FBWideAngleCamera,
        FSynthLocalOscA,
        FSynthRFGen,
        Freq,
        HighVoltage16,
        HighVoltageRec,
        IFBoardGain,
        IFGain,
        InsideBootSensor,
        LSFTYBuilder,
        MainGenerator,
        PowerConverter,
        RFModulation,
        RFPathAttenuator1,
        RF_LFGain,
        RF_Level,
        RF_Synt,
        Shutter,
        VCSEL,
        MotorFan,
        OpticalFan
    }
}
