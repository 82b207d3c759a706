/*
 * Read-only view shared by pins: name, stream format and packet size.
 */
using melvania.lib.StreamFormats;

namespace melvania.lib.Streaming
{
    public interface IPin
    {
        string Name { get; }
        StreamFormatDescriptor Format { get; }
        int PacketSize { get; }
    }
}
