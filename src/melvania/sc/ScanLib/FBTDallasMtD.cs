namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A Dallas 1-wire thermometer on a shared line, read by its index on the station.
    /// </summary>
    public class FBTDallasMtD : FBTSensor
    {
        protected int m_Index;

        public FBTDallasMtD(CBUSStation st, int idx) : base(st)
        {
            m_Index = idx;
        }

        public override double GetTemperature()
        {
            return (short)Station.RDAT(m_Index) / 16.0;
        }
    }
}
