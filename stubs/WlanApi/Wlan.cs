// Stand-in for the Windows Native Wifi API (wlanapi.dll) types: only the members Wifi.cs uses.
namespace norlania.lib.wifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            Connected = 1,
            Disconnected = 4,
        }

        [System.Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 1,
            IncludeAllManualHiddenProfiles = 2,
        }

        public enum WlanProfileFlags
        {
            AllUser = 0,
        }

        public enum WlanConnectionMode
        {
            Profile = 0,
        }

        public enum Dot11BssType
        {
            Any = 3,
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanProfileInfo
        {
            public string profileName;
        }

        public struct WlanConnectionAttributes
        {
            public string profileName;
        }
    }
}
