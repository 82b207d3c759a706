/*
 * A module whose auto-start flag can be set and read back.
 */
namespace norlania.hwlib.module
{
    public interface IModuleBB23
    {
        void SetAutoStart(bool autoStart);
        bool GetAutoStart();
    }
}
