/*
 * Three log categories: events, data and errors.
 */
namespace norlania.surphpc.ispc
{
    public enum LogType
    {
        EventLog,
        DataLog,
        Error
    }
}
