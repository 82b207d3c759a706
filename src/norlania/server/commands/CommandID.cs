/*
 * Identifies commands; the parser matches the first input word against these names
 * case-insensitively, and Unknown (zero) marks no match.
 */
namespace norlania.server.commands
{
    public enum CommandID {
        Unknown = 0,
        Scan = 1,
        ScanRegion,
        Start,
        Stop,
        Abort,
        Connect,
        Disconnect,
        Exit,
        LocateIndex,
        LoadRpr,
        Get,
        Set,
        Home,
        Report,
        GetState,
        Help,
        WaitAll,
        WaitAny,
        SetRpr,
        InterfaceVersion,
        Park,
    };

}
