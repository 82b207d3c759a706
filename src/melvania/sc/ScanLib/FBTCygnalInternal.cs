namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The internal thermometer of the station's Cygnal controller, read in 1/100 degree.
    /// </summary>
    public class FBTCygnalInternal : FBTSensor
    {
        public const int TemperatureIndex = 0;

        public FBTCygnalInternal(CBUSStation st) : base(st)
        {
        }

        public override double GetTemperature()
        {
            return (short)Station.RDAT(TemperatureIndex) / 100.0;
        }
    }
}
