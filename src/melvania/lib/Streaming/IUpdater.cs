/*
 * Receives a progress-reporting filter through which it hooks its updates.
 */
namespace melvania.lib.Streaming
{
    public interface IUpdater
    {
        void SetProgressHandler(IProgressUpdateFilter filter);
    }
}
