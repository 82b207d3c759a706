// Stand-in for AForge.Video (AForge.NET, Windows DirectShow capture): not served by NuGet; only the members WindowsVideoDevice calls.
namespace AForge.Video
{
    public delegate void PlayingFinishedEventHandler(object sender, ReasonToFinishPlaying reason);

    public enum ReasonToFinishPlaying
    {
        EndOfStreamReached,
        StoppedByUser,
        DeviceLost,
        VideoSourceError
    }
}
