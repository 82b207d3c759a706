namespace bs.CorrLib
{
    /// <summary>
    /// One measuring channel: wavelength in um per phase turn, frequency in MHz.
    /// </summary>
    public interface IRayCorrData
    {
        int WaveLength { get; }
        double Freq { get; }
    }
}
