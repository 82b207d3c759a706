using System;
using melvania.lib.HWEnv;

namespace melvania.sc.ScanLib
{
    public enum ErrorLevel
    {
        Error,
        Fatal
    }

    public enum ErrorLocation
    {
        Init,
        Hardware
    }

    /// <summary>
    /// Reports hardware and set-up errors to the hardware error log; it never throws, whatever the level.
    /// </summary>
    public class ErrorHandler
    {
        public virtual void NotifyError(string message, Exception e, ErrorLevel level, ErrorLocation location)
        {
            HWEnv.WriteErrorLine("{0} {1}: {2}", level, location, message);
            if (e != null)
                HWEnv.TraceError(e);
        }
    }
}
