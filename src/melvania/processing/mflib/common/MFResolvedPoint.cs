namespace melvania.processing.mflib.common
{
    /// <summary>
    /// A resolved point: flag bits (2 = usable measurement), angles AX, AY (2^28 units per turn),
    /// amplitude and distance in um.
    /// </summary>
    public struct MFResolvedPoint
    {
        public int Flag, AX, AY, Amp, Dist;

        public void Clear()
        {
            Flag = AX = AY = Amp = Dist = 0;
        }

        public bool PointSet()
        {
            return Dist > 0 && (Flag & 2) != 0;
        }
    }
}
