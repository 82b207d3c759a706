/*
 * Interface for starting, stopping, pausing and resuming a watchdog and for marking it active.
 */
namespace norlania.lib.system
{
    public interface IWatchDogControl
    {
        void Start();
        void Stop();
        void MarkActive();
        void Pause();
        void Continue();
        bool IsPaused();
    }
}
