/*
 * Filter exposing a settable progress handler and a start-to-end progress segment.
 */
namespace melvania.lib.Streaming
{
    public interface IProgressUpdateFilter
    {
        IncrementEventHandler Progress { get; set; }
        void SetProgressSegment(double start, double end);
    }
}
