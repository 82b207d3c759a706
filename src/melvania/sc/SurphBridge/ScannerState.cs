/*
 * Device states reported to listeners; Connected is another name for DEVICE_ON.
 */
namespace melvania.sc.SurphBridge
{
    public enum ScannerState
    {
        INVALID,
        DEVICE_ON,
        Connected = DEVICE_ON
    }

    public delegate void ScannerStateListener(ScannerState s);
}
