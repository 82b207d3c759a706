using norlania.lib.math.geom;

namespace melvania.processing.mflib.common
{
    /// <summary>
    /// What a marker search saw in its area: the amplitudes (line x point) and the markers found.
    /// </summary>
    public class MarkerDrawing
    {
        public MemS Amp;
        public MarkerAA[] Markers;
    }
}
