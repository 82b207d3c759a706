/*
 * Implements ISPCMedia for a non-removable disk. Readiness, presence and writability queries
 * return fixed answers, and flushing and dismounting do nothing. The work folder is the one set
 * through SetApplicationFolder, or else the environment's application directory. Free space, total
 * size and drive name come from whichever ready drive holds that folder. SetC3DPath and CheckDisk
 * create the folders they name.
 */
using System.IO;
using System.Linq;
using norlania.surphpc.ispc;
using norlania.surphpc.registry;

namespace norlania.surphpc.media
{
    /// <summary>
    /// A fixed disk: always present and writable, sizes from the drive that holds the work folder.
    /// </summary>
    public class FixedMedia : ISPCMedia
    {
        private readonly EnvironmentDescriptionSurphaserBase m_env;
        private string m_workFolder;
        private string m_c3dPath;
        /// <summary>
        /// Starts true, is changed only by SetMediaConnectionState, and is used only in
        /// GetConnectionInfoString.
        /// </summary>
        private bool m_connected = true;

        public FixedMedia(EnvironmentDescriptionSurphaserBase _env)
        {
            m_env = _env;
        }

        public string GetWorkFolder()
        {
            // Stays null until SetApplicationFolder is called; setting null falls back to the
            // environment again.
            return m_workFolder ?? m_env.ApplicationDirectory;
        }

        public void SetApplicationFolder(string _folder)
        {
            m_workFolder = _folder;
        }

        public string GetC3DPath()
        {
            return m_c3dPath;
        }

        public void SetC3DPath(string _path)
        {
            m_c3dPath = _path;
            // A null or empty path is stored, but no folder is created for it.
            if (!string.IsNullOrEmpty(_path))
                Directory.CreateDirectory(_path);
        }

        public bool IsMediaReady()
        {
            return true;
        }

        public bool IsMediaPresent()
        {
            return true;
        }

        public bool IsMediaRemovable()
        {
            return false;
        }

        public bool IsMediaWriteProtected()
        {
            return false;
        }

        /// <summary>
        /// The mounted drive whose root is the longest prefix of the work folder.
        /// </summary>
        private DriveInfo Drive()
        {
            string full = Path.GetFullPath(GetWorkFolder());
            // Ordering by root length picks the most specific mount. For example, for
            // /mnt/data/work with ready roots / and /mnt/data, /mnt/data wins.
            return DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
        }

        public long GetFreeSpace()
        {
            DriveInfo d = Drive();
            // No matching drive yields 0 instead of an exception.
            return d != null ? d.AvailableFreeSpace : 0;
        }

        public long GetTotalSize()
        {
            DriveInfo d = Drive();
            return d != null ? d.TotalSize : 0;
        }

        public string GetRemovableDrive()
        {
            DriveInfo d = Drive();
            // This is the name of the drive holding the work folder, removable or not, or an empty
            // string when no ready drive matches.
            return d != null ? d.Name : "";
        }

        public void CheckDisk()
        {
            // Makes sure the Log subfolder that m_Log writes into exists.
            Directory.CreateDirectory(Path.Combine(GetWorkFolder(), "Log"));
            if (!string.IsNullOrEmpty(m_c3dPath))
                Directory.CreateDirectory(m_c3dPath);
        }

        public void FlushVolume()
        {
        }

        public void DismountAll()
        {
        }

        public void SetMediaConnectionState(bool _connected)
        {
            m_connected = _connected;
        }

        public string GetConnectionInfoString()
        {
            return string.Format("Fixed media, connected: {0}, work folder: {1}, C3D folder: {2}", m_connected, GetWorkFolder(), m_c3dPath);
        }
    }
}
