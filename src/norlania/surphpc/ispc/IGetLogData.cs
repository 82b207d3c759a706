/*
 * Declares log-file access: text read from a position, returning the next one, plus name, stream,
 * open state and closing.
 */
using System.Security.Permissions;
using System.Security;
using System.Runtime.CompilerServices;
using System.IO;

namespace norlania.surphpc.ispc
{
    public interface IGetLogData
    {
        string GetLogData(long pos, out long newPos);
        string GetLogName();
        void CloseLogFile();
        FileStream GetLogReader();
        bool TimeToClose(int _time);
        bool IsLogOpen();
    }
}
