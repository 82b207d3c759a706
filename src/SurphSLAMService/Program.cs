/*
 * Starts the SLAM service from the console and supplies its environment description. Main sets the
 * window title, asks SurphSLAMServerHelper.RunMain for the server thread and, when one comes back,
 * blocks on it until it ends. The environment description supplies the application name, the
 * caption and the embedded flag. It also resolves the work folder, falling back to a per-platform
 * default when the helper has none and creating the directory if it is missing.
 */
using System;
using System.IO;
using System.Security.Principal;
using melvania.lib.Gen;
using norlania.lib.system;
using norlania.surphpc.registry;
using System.Threading;

namespace SurphSLAMService
{
	class Program
	{
		static void Main(string[] args)
		{
			Console.Title = "SurphSLAM";
            // A null thread means there is nothing to wait on, so Main returns at once and the
            // process exits.
            Thread mainthread = SurphSLAMServerHelper.RunMain(null);
            if (mainthread != null)
                mainthread.Join();
		}


    }

    class EnvironmentDescriptionSurphSLAMService : EnvironmentDescriptionSurphaserBase
    {
        public EnvironmentDescriptionSurphSLAMService()
            : base()
        {
            Embedded = SurphSLAMServerHelper.Embedded;
            Caption = AppName + Version;
        }
        public override string AppName
        {
            get { return "SurphSLAMServer"; }
        }

        /// <summary>
        /// Whole company share, overwritten  in embedded devices -> in folder <C:\SLAM>
        /// </summary>
        public override string CompanyDirectory
        {
            get
            {
                string path = SurphSLAMServerHelper.WorkFolder;
                if (string.IsNullOrEmpty(path))
                {
                    // The default is written back into the helper, so later reads of WorkFolder
                    // return the same path.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        path = SurphSLAMServerHelper.WorkFolder = "/home/bs";
                    }
                    else
                    {
                        path = SurphSLAMServerHelper.WorkFolder = @"C:\SLAM";
                    }
                    Console.WriteLine("Empty wor folder, setting default {0}", path);
                }
                // A failure to create the folder is only logged, and the path is still returned,
                // so callers may get a folder that does not exist.
                try
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                }
                catch (Exception _ex)
                {
                    string msg = string.Format("Exception during setting of Application Folder {0}", _ex.Message);
                    Console.WriteLine(msg);
                }
                return path;
            }
        }
    }
}
