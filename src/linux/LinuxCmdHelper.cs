using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace linux
{
    public class LinuxCmdHelper
    {
        /// <summary>
        /// Runs the command without a shell and waits for it to exit; returns the exit code, or 1
        /// when starting it threw. Stdout is read before waiting, so output longer than the pipe
        /// buffer cannot stall the command.
        /// </summary>
        public static int StartCommand(string cmd, string arguments, ref string output)
        {
            try
            {
                string curDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                ProcessStartInfo info = new ProcessStartInfo(cmd);
                info.RedirectStandardOutput = true;
                info.Arguments = arguments;
                info.WorkingDirectory = curDir;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.UseShellExecute = false;
                Process p = Process.Start(info);
                
                StreamReader stdout = p.StandardOutput;
                output = stdout.ReadToEnd();
                p.WaitForExit();
                int code = p.ExitCode;
                p.Dispose();
                return code;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Error :{0}", ex.Message));
            }
            return 1;
        }
    }
}
