/*
 * Description of a CBUS data stream: its packet id and enable flag.
 */
namespace melvania.sc.ScanLib
{
    public interface IFBCBUSDataStreamDescription
    {
        string PacketId { get; }
        bool Enabled { get; }
    }
}
