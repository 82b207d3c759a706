/*
 * Logging sink with an info level and an error level that can carry an exception.
 */
using System;

namespace norlania.lib.log
{
    public interface IBSILog
    {
        void Info(string msg);
        void Error(string msg);
        void Error(string msg, Exception e);
    }
}
