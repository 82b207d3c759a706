using System.Threading;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A Dallas 1-wire thermometer alone on its line; the reading is the sensor's 1/16 degree count.
    /// </summary>
    public class FBTDallasPtP : FBTSensor
    {
        protected int m_Index;
        protected int m_Delay;

        public FBTDallasPtP(CBUSStation st, int idx) : this(st, idx, 0)
        {
        }

        public FBTDallasPtP(CBUSStation st, int idx, int delay) : base(st)
        {
            m_Index = idx;
            m_Delay = delay;
        }

        public override double GetTemperature()
        {
            if (m_Delay > 0)
                Thread.Sleep(m_Delay);
            return (short)Station.RDAT(m_Index) / 16.0;
        }
    }
}
