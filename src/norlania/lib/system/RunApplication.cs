/*
 * Starts external programs in two ways: by a file name resolved beside the program or this
 * library, or by a command passed to the process launcher as given. StartApplication and
 * RunApplicationAndWait both get their start info from BuildProcessStartInfo, which searches the
 * folder of the first command-line argument and then the folder of this assembly, and throws when
 * neither holds the file. StartCommand runs a command from the entry assembly's folder, optionally
 * captures its standard output, and reports its exit code.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace norlania.lib.system
{
    public class RunApplication
    {
        #region RunApplication & RunApplicationAndWait methods
        public static Process
        StartApplication(string fn, string args, TextWriter _log = null)
        {
            ProcessStartInfo psi = BuildProcessStartInfo(fn, args, _log);
            if (psi == null) return null;
            return Process.Start(psi);
        }

        /// <summary>
        /// We do not start a new process, rather we only are interested in the location of the file and fill start info object
        /// Directory.GetCurrentDirectory returns wrong parth for exe in services
        /// </summary>
        private static ProcessStartInfo
        BuildProcessStartInfo(string fn, string args, TextWriter _log = null)
        {
            // Validate the input request
            string exePath = Environment.GetCommandLineArgs()[0];
            string libraryPath = "";
            string fullName = GetName(exePath, fn, _log);
            if (fullName == null)
            {
                libraryPath = Assembly.GetExecutingAssembly().Location;
                fullName = GetName(libraryPath, fn, _log);
            }

            if (fullName == null)
            {
                // Reaching here means both folders lacked fn, so the caller gets an exception
                // rather than null.
                throw new Exception(string.Format("Failed to get name loc1 {0} path1 {1} loc2: {2} path2 {3}fn {4}", exePath, libraryPath, Path.GetDirectoryName(exePath), Path.GetDirectoryName(libraryPath), fn));
            }
            return new ProcessStartInfo()
            {
                FileName = fullName,
                Arguments = args
            };
        }

        public static bool
        RunApplicationAndWait(string fn, string args, TextWriter outstream = null)
        {
            ProcessStartInfo psi = BuildProcessStartInfo(fn, args);
            if (psi == null) return false;

            // Output is redirected only when a writer is given, and redirection requires shell
            // execution to be off.
            if (outstream != null)
            {
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
            }
            Process p = Process.Start(psi);
            if (outstream != null)
                outstream.WriteLine(p.StandardOutput.ReadToEnd());
            p.WaitForExit();
            p.Dispose();
            return true;
        }
        #endregion

        /// <summary>
        /// When a writer is given, logs whether the folder and the combined file exist; returns the
        /// full path, or null if the file is absent.
        /// </summary>
        private static string
        GetName(string path, string fname, TextWriter _log = null)
        {
            //get the folder that's in
            string fromPath = System.IO.Path.GetDirectoryName(path);
            if (_log != null) 
            {
                if (!Directory.Exists(fromPath))
                    _log.WriteLine("*****GetName location does not exist: {0}", fromPath);
                else
                    _log.WriteLine("GetName location exists: {0}", fromPath);
            }
            fname = System.IO.Path.Combine(fromPath, fname);
            if (System.IO.File.Exists(fname)) 
            {
                if (_log != null) _log.WriteLine("GetName exists: {0}", fname);
                return fname;
            }
            if (_log != null) _log.WriteLine("*****GetName does not exist: {0}", fname);
            return null;
        }
        


        public static int StartCommand(string cmd, string arguments, ref string output)
        {
            try
            {
                string workingDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                ProcessStartInfo startInfo = new ProcessStartInfo(cmd);
                // A null output skips capture; any non-null string, even the empty one DmesgParser
                // passes, is replaced with the full standard output.
                startInfo.RedirectStandardOutput = (output != null);
                startInfo.Arguments = arguments;
                startInfo.WorkingDirectory = workingDir;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;

                using (Process process = Process.Start(startInfo))
                {
                    if (output != null)
                        output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception) { }
            // Any failure to start or read the process, such as an unknown command, returns 1 and
            // leaves output unchanged.
            return 1;
        }
    }
}
