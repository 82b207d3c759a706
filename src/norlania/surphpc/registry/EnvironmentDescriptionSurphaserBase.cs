using System.IO;
using System.Reflection;

namespace norlania.surphpc.registry
{
    /// <summary>
    /// Names and folders of the running application; the registry and temporary folders sit under
    /// the application directory and are created when read.
    /// </summary>
    public abstract class EnvironmentDescriptionSurphaserBase
    {
        private string m_ApplicationDirectory;

        protected EnvironmentDescriptionSurphaserBase()
        {
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            Version = asm.GetName().Version.ToString();
        }

        public abstract string AppName { get; }

        public abstract string CompanyDirectory { get; }

        public bool Embedded { get; set; }

        public string Caption { get; set; }

        public string Version { get; protected set; }

        /// <summary>
        /// The company directory until another folder is set.
        /// </summary>
        public string ApplicationDirectory
        {
            get { return m_ApplicationDirectory ?? CompanyDirectory; }
            set { m_ApplicationDirectory = value; }
        }

        public string RegistryFolderPath
        {
            get { return SubFolder("Registry"); }
        }

        public string TemporaryFolderPath
        {
            get { return SubFolder("Temp"); }
        }

        private string SubFolder(string _name)
        {
            string path = Path.Combine(ApplicationDirectory, _name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
