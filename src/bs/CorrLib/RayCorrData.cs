namespace bs.CorrLib
{
    /// <summary>
    /// Channel data: wavelength (um per phase turn) and frequency (MHz).
    /// </summary>
    public class RayCorrData : IRayCorrData
    {
        public int WaveLength { get; set; }
        public double Freq { get; set; }

        public RayCorrData(int waveLength, double freq)
        {
            WaveLength = waveLength; Freq = freq;
        }
    }
}
