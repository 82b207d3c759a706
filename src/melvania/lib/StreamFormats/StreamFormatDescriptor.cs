/*
 * Empty base type for the stream format handed from pin to pin.
 */
namespace melvania.lib.StreamFormats
{
    public class StreamFormatDescriptor
    {
    }
}
