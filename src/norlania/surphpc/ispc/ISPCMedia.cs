/*
 * Interface through which the work folder, the C3D path, readiness and space queries, and
 * connection state of the storage are reached. FixedMedia implements it for a non-removable disk.
 */
namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Storage the model writes its logs and scans to.
    /// </summary>
    public interface ISPCMedia
    {
        string GetWorkFolder();
        void SetApplicationFolder(string _folder);
        string GetC3DPath();
        void SetC3DPath(string _path);
        bool IsMediaReady();
        bool IsMediaPresent();
        bool IsMediaRemovable();
        bool IsMediaWriteProtected();
        long GetFreeSpace();
        long GetTotalSize();
        string GetRemovableDrive();
        void CheckDisk();
        void FlushVolume();
        void DismountAll();
        void SetMediaConnectionState(bool _connected);
        string GetConnectionInfoString();
    }
}
