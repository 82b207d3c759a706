/*
 * Gives a file's absolute path with its extension removed; relative names resolve against the
 * current directory.
 */
namespace norlania.lib.math.io
{
    public static class IO
    {
        public static string GetFullNameWithoutExtension(string fn)
        {
            string full = System.IO.Path.GetFullPath(fn);
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(full), System.IO.Path.GetFileNameWithoutExtension(full));
        }
    }
}
