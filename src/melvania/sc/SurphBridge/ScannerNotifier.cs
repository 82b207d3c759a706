/*
 * Tracks whether the scanner is on from USB hot-plug events and republishes each change to
 * listeners. InitNotifier subscribes this class's handler and ScannerEnv.OnDev to the watcher, in
 * that order, and then starts it. Dispose stops the watcher, removes both handlers and resets the
 * state, after which InitNotifier can start a new watcher.
 */
using melvania.lib.HWEnv;
using UsbHotPlug;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Tracks whether the scanner device is on, from the USB hot-plug watcher; in emulation the
    /// device counts as on.
    /// </summary>
    public static class ScannerNotifier
    {
        public static UsbDeviceWatcher m_Notifier;

        public static event ScannerStateListener ScannerStateChanged;

        /// <summary>
        /// Stays INVALID until the first device event, and returns to INVALID on Dispose.
        /// </summary>
        private static ScannerState m_state = ScannerState.INVALID;

        public static ScannerState DeviceState
        {
            // In emulation the device reads as on, whatever the watcher last reported.
            get { return HWDebugging.EmulationMode ? ScannerState.DEVICE_ON : m_state; }
        }

        public static bool ScannerReady
        {
            get { return DeviceState == ScannerState.DEVICE_ON; }
        }

        public static void InitNotifier()
        {
            // A second call keeps the existing watcher, so the handlers are never subscribed
            // twice.
            if (m_Notifier != null)
                return;
            m_Notifier = new UsbDeviceWatcher();
            m_Notifier.OnDeviceChanged += OnDeviceChanged;
            m_Notifier.OnDeviceChanged += ScannerEnv.OnDev;
            m_Notifier.Start();
        }

        private static void OnDeviceChanged(object _sender, bool _on)
        {
            // Off maps to INVALID; there is no separate off state.
            m_state = _on ? ScannerState.DEVICE_ON : ScannerState.INVALID;
            ScannerStateChanged?.Invoke(m_state);
        }

        public static void Dispose()
        {
            if (m_Notifier == null)
                return;
            m_Notifier.Stop();
            m_Notifier.OnDeviceChanged -= OnDeviceChanged;
            m_Notifier.OnDeviceChanged -= ScannerEnv.OnDev;
            m_Notifier = null;
            m_state = ScannerState.INVALID;
        }
    }
}
