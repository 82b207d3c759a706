/*
 * Shutter operations: open, open and wait, and close without checking.
 */
namespace melvania.sc.ScanLib
{
    public interface IShutter
    {
        void CloseNoCheck();
        void Open();
        void OpenWait();
    }
}
