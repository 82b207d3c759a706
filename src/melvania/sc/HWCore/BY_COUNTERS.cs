namespace melvania.sc.HWCore
{
    /// <summary>
    /// The BY timing counters: master clock (250 MHz), PPS count and time stamp, and the 10 MHz
    /// reference and ADC clock counts of one gate; ADCcorr is their ratio.
    /// </summary>
    public struct BY_COUNTERS
    {
        public long TIM48;
        public long PPSCNT;
        public long PPS_TIM;
        public long T10MHZ;
        public long TADC;
        public double ADCcorr;
    }
}
