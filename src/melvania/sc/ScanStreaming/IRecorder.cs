/*
 * Marker interface with no members; implementing it adds nothing.
 */
namespace melvania.sc.ScanStreaming
{
    public interface IRecorder
    {
    }
}
