/*
 * Progress callback taking a percent value; it is the type of IProgressUpdateFilter.Progress.
 */
namespace melvania.lib.Streaming
{
    public delegate void IncrementEventHandler(int percent);
}
