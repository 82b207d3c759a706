namespace melvania.lib.StreamFormats
{
    public static class GetC5Header
    {
        /// <summary>
        /// Section record head: type, payload length (set by the writer), tag, encoder counts of
        /// mirror and pan, time-marker window.
        /// </summary>
        public static int[] CreateHeader(C5RecordV2Descriptor rf, int encMirr, int encPan, int tag)
        {
            return new[] { rf.RecordType, 0, tag, encMirr, encPan, rf.getTimeMarkerFactor };
        }
    }
}
