namespace melvania.sc.ScanLib
{
    /// <summary>
    /// CBUS set points; the name is the key of the value in the calibration file's configuration.
    /// </summary>
    public enum CBUSParams
    {
        L6DACMain,
        Q_L,
        L6PinD,
        L6IntLevelDac,
        PulserQpAmplUmV,
        AmplitudeUmV,
        AmplitudeExtUmV,
        AmplitudeIntUmV,
        VLa_Set,
        ILd_Set,
        Pa_Set,
        Pb_Set,
        HVrec_Set,
        HVOLTAGE,
        cp_HV,
        cp_RF_removable_atten,
        UseScintillator,
        UseInjectionCurrent,
        UseInjectionVoltage,
        UseBeamCurrent,
        cp_AM_sens_0_47,
        cp_FM_sens_0_42k,
        cp_RF_gain,
        cp_RF_gainA,
        IFGenGain,
        IFGenLFGain
    }
}
