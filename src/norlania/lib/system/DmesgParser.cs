/*
 * Runs dmesg with the clear option and returns the kernel log lines about SD card status; because
 * -c clears the ring buffer, each call sees only messages logged since the previous call.
 */
using System;

namespace norlania.lib.system
{
    public class DmesgParser
    {
        private static string Query(string arguments)
        {
            string output = string.Empty;
            RunApplication.StartCommand("dmesg", arguments, ref output);
            return output;
        }

        /// <summary>
        /// Collects each full line that holds what, newline included. In "a\nmmc1: x\nb", the match
        /// at 2 gives start 2 and end 10, so "mmc1: x\n" is added, and scanning resumes at 10 so
        /// that a line is taken only once.
        /// </summary>
        private static string Parse(string output, string what)
        {
            string res = "";
            int pos = 0;
            while (true)
            {
                int off = output.IndexOf(what, pos);
                if (off < 0) break;
                int start = output.LastIndexOf("\n", off);
                if (start < 0) start = 0;
                else start++;
                int end = output.IndexOf("\n", off);
                if (end < 0) end = output.Length;
                else end++;

                string oneLine = output.Substring(start, end - start);
                res += oneLine;
                pos = end;
            }
            Console.WriteLine(res);
            return res;
        }

        public static string SDInfo()
        {
            string output = Query("-c");
            return Parse(output, "mmc1:") + Parse(output, "error -110 whilst initialising SD card");
        }
    }
}
