using System.IO;

namespace melvania.lib.Gen
{
    public delegate void ErrMessageCallBack(string msg);

    /// <summary>
    /// General log of the scan library; ErrMessage is the handler for fatal error messages.
    /// </summary>
    public class Env
    {
        public static TextWriter log = TextWriter.Synchronized(TextWriter.Null);
        public static ErrMessageCallBack ErrMessage;

        public static void SetStream(TextWriter tw)
        {
            log = TextWriter.Synchronized(tw);
        }

        public static void WriteLine(string fmt, params object[] args)
        {
            log.WriteLine(args == null || args.Length == 0 ? fmt : string.Format(fmt, args));
        }
    }
}
