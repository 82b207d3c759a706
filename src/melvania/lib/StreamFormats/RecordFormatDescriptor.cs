/*
 * Base record format holding only the type number that starts a record header.
 */
namespace melvania.lib.StreamFormats
{
    public class RecordFormatDescriptor
    {
        public int RecordType { get; set; }
    }
}
