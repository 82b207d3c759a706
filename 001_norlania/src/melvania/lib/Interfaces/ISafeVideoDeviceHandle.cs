namespace melvania.lib.Interfaces
{
    public interface ISafeVideoDeviceHandle
    {
        bool CloseHandle();
        int AsInt();
    }
}
