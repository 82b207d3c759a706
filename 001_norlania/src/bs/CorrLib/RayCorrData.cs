namespace bs.CorrLib
{
    /// <summary>
    /// Channel data: wavelength (um per phase turn), frequency (MHz) and the amplitude-distance
    /// table, pairs of (amplitude >> 16, distance offset in um) sorted by amplitude.
    /// </summary>
    public class RayCorrData : IRayCorrData
    {
        public int WaveLength { get; set; }
        public double Freq { get; set; }
        public double[] AmpDistTable;

        public RayCorrData(int waveLength, double freq)
        {
            WaveLength = waveLength; Freq = freq;
        }
    }
}
