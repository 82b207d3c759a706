namespace melvania.lib.StreamFormats
{
    public class C5RecordV2Descriptor : RecordFormatDescriptor
    {
        /// <summary>
        /// Window length of the time marker, in samples.
        /// </summary>
        public int getTimeMarkerFactor { get; set; }
    }
}
