// Stand-in for the Windows Native Wifi API client (wlanapi.dll): simulated adapters and the networks in their range, held in memory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace norlania.lib.wifi
{
    /// <summary>
    /// Adapters exist only in the static list that callers fill, and a disconnect reaches an
    /// adapter only through names in the request file, which is read again whenever state, the
    /// current connection or a connect is asked for. The real client lists the machine's adapters
    /// through wlanapi.dll.
    /// </summary>
    public class WlanClient
    {
        /// <summary>
        /// The simulated adapters; empty unless a caller adds some.
        /// </summary>
        public static readonly List<WlanInterface> Adapters = new List<WlanInterface>();

        /// <summary>
        /// The netsh stand-in (stubs/netsh) appends the name of each adapter it disconnects to this file.
        /// </summary>
        public static readonly string RequestFile = Path.Combine(Path.GetTempPath(), "wlanstub-" + Process.GetCurrentProcess().Id);

        static WlanClient()
        {
            Environment.SetEnvironmentVariable("WLANSTUB_REQUESTS", RequestFile);
        }

        public WlanInterface[] Interfaces
        {
            get { lock (Adapters) return Adapters.ToArray(); }
        }

        private static void ReadRequests()
        {
            lock (Adapters)
            {
                if (!File.Exists(RequestFile))
                    return;
                string[] names = File.ReadAllLines(RequestFile);
                File.Delete(RequestFile);
                foreach (WlanInterface i in Adapters)
                    if (names.Contains(i.InterfaceName))
                        i.m_connected = null;
            }
        }

        public class WlanInterface
        {
            private readonly string m_name;
            private readonly string[] m_visible;
            private readonly Dictionary<string, string> m_profiles = new Dictionary<string, string>();
            internal string m_connected;

            public WlanInterface(string name, params string[] inRange)
            {
                m_name = name;
                m_visible = inRange;
            }

            public string InterfaceName
            {
                get { return m_name; }
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get
                {
                    ReadRequests();
                    return m_connected == null ? Wlan.WlanInterfaceState.Disconnected : Wlan.WlanInterfaceState.Connected;
                }
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    ReadRequests();
                    if (m_connected == null)
                        throw new InvalidOperationException(m_name + " is not connected");
                    return new Wlan.WlanConnectionAttributes { profileName = m_connected };
                }
            }

            /// <summary>
            /// The networks in range are always visible.
            /// </summary>
            public bool ScanSynchronously(int timeout)
            {
                return true;
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                return m_visible.Select(s =>
                {
                    byte[] b = Encoding.UTF8.GetBytes(s);
                    byte[] buf = new byte[32];
                    Array.Copy(b, buf, b.Length);
                    return new Wlan.WlanAvailableNetwork { dot11Ssid = new Wlan.Dot11Ssid { SSIDLength = (uint)b.Length, SSID = buf } };
                }).ToArray();
            }

            public Wlan.WlanProfileInfo[] GetProfiles()
            {
                lock (this)
                    return m_profiles.Keys.Select(p => new Wlan.WlanProfileInfo { profileName = p }).ToArray();
            }

            /// <summary>
            /// Stores the profile under its name, with the SSID it names.
            /// </summary>
            public bool SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                // Only the profile name and the SSID name are read from the XML, and the flags are
                // ignored. The real WlanSetProfile has the system check the whole profile XML.
                XElement root = XElement.Parse(profileXml);
                string name = root.Elements().First(e => e.Name.LocalName == "name").Value;
                string ssid = root.Descendants().First(e => e.Name.LocalName == "SSID").Elements().First(e => e.Name.LocalName == "name").Value;
                lock (this)
                {
                    if (m_profiles.ContainsKey(name) && !overwrite)
                        return false;
                    m_profiles[name] = ssid;
                    return true;
                }
            }

            /// <summary>
            /// Connects when the profile exists and its SSID is visible.
            /// </summary>
            public bool ConnectSynchronously(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile, int connectTimeout)
            {
                ReadRequests();
                lock (this)
                {
                    string ssid;
                    if (!m_profiles.TryGetValue(profile, out ssid) || !m_visible.Contains(ssid))
                        return false;
                    m_connected = profile;
                    return true;
                }
            }
        }
    }
}
