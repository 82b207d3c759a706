// Stand-in for the USB hot-plug watcher of the scanner device (device arrival/removal notifications): no USB bus here, so it never reports a device.
namespace UsbHotPlug
{
    public delegate void DeviceChangedHandler(object sender, bool deviceOn);

    public class UsbDeviceWatcher
    {
        public event DeviceChangedHandler OnDeviceChanged;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
