/*
 * Keeps a Windows Wi-Fi adapter joined to a network that matches a list of SSID masks, using a
 * background polling thread. Init stores the masks and starts Loop, which calls CheckState every
 * two seconds. While no adapter is tracked, autoConnect picks one and creates a WPA2 profile
 * through GetPass when needed; after that, the tracked adapter and SSID are checked and rejoined
 * through their profile. Each poll sets the static State, optionally pinging a gateway, and
 * reports changes through Writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using norlania.lib.system;

namespace norlania.lib.wifi
{
    /// <summary>
    /// Receives the state-change messages and changed ping output written by this class.
    /// </summary>
    public delegate void LogWrite(string txt);

    /// <summary>
    /// Result of each poll. CONNECTED means a matching network is joined and, if gateway checking
    /// is on, the gateway answers a ping. VISIBLE means it is joined but the ping fails. UNDEFINED
    /// means no matching connection was kept or made.
    /// </summary>
    public enum WIFI_STATE
    {
        CONNECTED = 1,
        VISIBLE = 2,
        UNDEFINED = 3,
    }

    public class WiFiManager
    {
        /// <summary>
        /// Keeps Loop running; Stop clears it and Start sets it again, and it is read only after
        /// each poll's sleep.
        /// </summary>
        private bool m_cont = true;
        private bool m_chkDhcp = true;
        private WlanClient m_wifi_client;
        /// <summary>
        /// Adapters found at construction, keyed by InterfaceName; adapters added later are not
        /// seen by this instance.
        /// </summary>
        private Dictionary<string, WlanClient.WlanInterface> m_wlanIfaces;
        /// <summary>
        /// SSID masks from Init; a mask matches a network name exactly or as a prefix, depending on
        /// its Exact flag.
        /// </summary>
        private SSID[] m_ssids;
        /// <summary>
        /// When set, autoConnect may take over an adapter that is already joined to another
        /// network.
        /// </summary>
        private bool m_disconnect;

        /// <summary>
        /// Adapter tracked by the polling loop; null means the next poll searches all adapters
        /// through autoConnect.
        /// </summary>
        private WlanClient.WlanInterface m_Interface;
        private string m_SelectedSSID = "";
        
        private Thread m_thread;
        private object m_lockFun = new object();

        private static WIFI_STATE m_state = WIFI_STATE.UNDEFINED;
        private static object m_lockState = new object();

        /// <summary>
        /// Returns a passphrase for an SSID that has no stored profile; null or empty aborts that
        /// attempt. Setting it also lets isConnectionPossible offer SSIDs that have no profile yet.
        /// </summary>
        public Func<string, string> GetPass = null;
        private bool CanGetPass { get { return GetPass != null; } }

        /// <summary>
        /// Serializes the mask search in isConnectionPossible(string, SSID[], bool), which both the
        /// loop and public callers use.
        /// </summary>
        private object m_lockConnectionPossible = new object();

        public LogWrite Writer;

        public static System.IO.TextWriter Log = System.IO.TextWriter.Null;

        /// <summary>
        /// Starts true, so the first failed ping is written out, while a first success is not.
        /// </summary>
        private bool m_prevDhcpReady = true;

        public WiFiManager()
        {
            m_wifi_client = new WlanClient();
            m_wlanIfaces = new Dictionary<string, WlanClient.WlanInterface>();
            // Add throws if two adapters report the same name.
            foreach (WlanClient.WlanInterface wlanIface in m_wifi_client.Interfaces)
                m_wlanIfaces.Add(wlanIface.InterfaceName, wlanIface);
        }

        /// <summary>
        /// Builds a WPA2-Personal AES profile whose name equals the SSID, with the passphrase
        /// stored unprotected. The hex element holds each character cast to a byte as two-wide
        /// uppercase hex, e.g. "AB" gives "4142".
        /// </summary>
        private static string CreateProfile(string ssid, string pass)
        {
            string hexSsid = "";
            foreach (char c in ssid)
                hexSsid += String.Format("{0,2:X}", (byte)c);

            // XML-escaping keeps characters such as & or < in the name or passphrase from breaking
            // the document.
            String profileName = System.Security.SecurityElement.Escape(ssid);
            String keyMaterial = System.Security.SecurityElement.Escape(pass);
            String profileXml = String.Format("<?xml version=\"1.0\"?>" +
            "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">" +
            "<name>{0}</name>" +
            "<SSIDConfig>" +
            "<SSID>" +
            "<hex>{1}</hex>" +
            "<name>{0}</name>" +
            "</SSID>" +
            "</SSIDConfig>" +
            "<connectionType>ESS</connectionType>" +
            "<MSM>" +
            "<security>" +
            "<authEncryption>" +
            "<authentication>WPA2PSK</authentication>" +
            "<encryption>AES</encryption>" +
            "<useOneX>false</useOneX>" +
            "</authEncryption>" +
            "<sharedKey>" +
            "<keyType>passPhrase</keyType>" +
            "<protected>false</protected>" +
            "<keyMaterial>{2}</keyMaterial>" +
            "</sharedKey>" +
            "<keyIndex>0</keyIndex>" +
            "</security>" +
            "</MSM>" +
            "</WLANProfile>", profileName, hexSsid, keyMaterial);
            return profileXml;
        }

        private WlanClient Client
        {
            get { return m_wifi_client; }
        }

        public static WIFI_STATE State { get { lock (m_lockState) return m_state; } set { lock(m_lockState) m_state = value; } }

        public string ConnectedSSID
        {
            get
            {
                lock (m_SelectedSSID)
                    return m_SelectedSSID;
            }
            set 
            {
                if (value == null)
                    value = "";
                lock (m_SelectedSSID)
                    m_SelectedSSID = value;
            }
        }

        #region Loop
        /// <summary>
        /// Polling thread body: one CheckState every two seconds, plus however long the check
        /// takes, until m_cont is cleared.
        /// </summary>
        private void Loop()
        {
            while (m_cont)
            {
                CheckState();
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// One poll under lock(this), so it never overlaps Init, ConnectionInfo, IsConnected or
        /// connectedTo. The outcome is reduced to connection_possible, mapped to State, and
        /// reported only when State changed during the poll.
        /// </summary>
        private void CheckState()
        {
            lock (this)
            {
                WIFI_STATE wifi_prev = State;
                bool connection_possible = false;

                // No adapter is tracked: autoConnect searches all adapters, and m_Interface
                // receives its chosen adapter even when it fails.
                if (m_Interface == null)
                {
                    string ssid;
                    if (autoConnect(m_ssids, out m_Interface, out ssid))
                    {
                        Log.WriteLine("by autoConnect");
                        connection_possible = true;
                    }
                    else 
                    {
                        Log.WriteLine("autoConnect failed");
                        // With no SSID chosen, the next poll searches all adapters again.
                        if (ssid == null)
                            m_Interface = null;
                    }
                    // On a failure that still returns an SSID, autoConnect has picked an adapter
                    // and tried the join. Keeping both lets the next poll retry that adapter
                    // through the profile path below.
                    ConnectedSSID = ssid;
                }
                else
                {
                    // With an adapter tracked, staying joined to the tracked profile counts as
                    // success. Otherwise a rejoin is tried only when a profile with that name
                    // exists on the adapter.
                    if (isConnected(m_Interface, ConnectedSSID))
                    {
                        connection_possible = true;
                    }
                    else if (isConnectionPossible(m_Interface, ConnectedSSID))
                    {
                        // Passing the SSID as the profile name skips Connect's profile lookup; an
                        // empty ConnectedSSID makes Connect fail at once.
                        string profloc = ConnectedSSID;
                        if (Connect(m_Interface, ConnectedSSID, ref profloc))
                        {
                            Log.WriteLine("by Connect");
                            connection_possible = true;
                        }
                        else 
                        {
                            Log.WriteLine("Connect failed");
                        }
                    }
                }

                // Example: with m_chkDhcp set, a joined network whose gateway ping fails gives
                // VISIBLE; with it cleared, the ping is skipped and CONNECTED is set.
                if (!connection_possible)
                    State = WIFI_STATE.UNDEFINED;
                else if (m_chkDhcp)
                {
                    if (DhcpReady())
                        State = WIFI_STATE.CONNECTED;
                    else
                        State = WIFI_STATE.VISIBLE;
                }
                else
                    State = WIFI_STATE.CONNECTED;

                if (wifi_prev != State)
                    Writer(String.Format("\r\nWiFi state changed from {0} to {1} \r\n", wifi_prev,State));

            }
        }

        #endregion

        #region Interface
        /// <summary>
        /// Restarts monitoring with new masks: it stops the running loop, clears the tracked
        /// adapter and SSID, resets State to UNDEFINED and starts a new polling thread. A null or
        /// empty mask array throws before anything changes.
        /// </summary>
        public void Init(SSID[] ssids, bool chk_dhcp, bool _disconnect)
        {
            lock (this)
            {
                if (ssids == null || ssids.Length == 0)
                    throw new Exception("Empty ssid-s array");
                m_disconnect = _disconnect;
                Stop();
                m_chkDhcp = chk_dhcp;
                m_Interface = null;
                ConnectedSSID = "";
                State = WIFI_STATE.UNDEFINED;
                Writer(string.Format("Init: WiFi state set to {0}", State));
                m_ssids = ssids;
                Start();
            }
        }

        /// <summary>
        /// Waits up to two seconds for the polling thread; a thread still alive after that is
        /// aborted and forgotten. After a clean exit m_thread stays set, and Start replaces it
        /// because it is no longer alive.
        /// </summary>
        public void Stop()
        {
            bool ok;
            lock (m_lockFun)
            {
                m_cont = false;
                if (m_thread != null)
                {
                    ok = m_thread.Join(2000);

                    if (!ok && m_thread.IsAlive)
                    {
                        m_thread.Abort();
                        m_thread = null;
                    }
                }
            }
        }

        private void Start()
        {
            if (m_thread != null && m_thread.IsAlive)
                return;
            m_cont = true;
            m_thread = new Thread(Loop);
            m_thread.Priority = ThreadPriority.BelowNormal;
            m_thread.Start();
        }

        public int NInterfaces
        {
            get 
            {
                lock (this) 
                    return m_wlanIfaces.Keys.Count; 
            }
        }

        public System.Collections.ICollection Interfaces
        {
            get 
            {
                lock (this)
                    return m_wlanIfaces.Keys; 
            }
        }

        private WlanClient.WlanInterface getInterface(string iName)
        {
            return m_wlanIfaces[iName];
        }

        private bool isConnected(string iName)
        {
            WlanClient.WlanInterface wlan = m_wlanIfaces[iName];
            return wlan.InterfaceState == Wlan.WlanInterfaceState.Connected;
        }

        /// <summary>
        /// Returns the current connection's profile name, or an empty string when the adapter is
        /// not connected. An unknown name throws from the dictionary lookup.
        /// </summary>
        public string getConnectedSSID(string iName)
        {
            WlanClient.WlanInterface wlan = m_wlanIfaces[iName];
            if (wlan.InterfaceState != Wlan.WlanInterfaceState.Connected)
                return string.Empty;
            return wlan.CurrentConnection.profileName;
        }

        /// <summary>
        /// Reads an adapter's state from netsh output. profile_name holds the value of the latest
        /// Name line, and while it equals iName each line is split on colons and spaces. For
        /// example, "    State                  : connected" gives "connected". Returns "not found"
        /// when no such line exists or the process fails.
        /// </summary>
        private string netshState(string iName)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "wlan show interfaces";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit();
                string output = p.StandardOutput.ReadToEnd();

                string[] lines = output.Split(new string[] { Environment.NewLine },
                    StringSplitOptions.RemoveEmptyEntries);

                string profile_name = null;
                string prefix;
                int n;

                prefix = "    Name                   : ";
                n = prefix.Length;

                foreach (string l in lines)
                {
                    if (l.StartsWith(prefix))
                    {
                        profile_name = l.Substring(n);
                    }
                    if (profile_name != null && iName == profile_name)
                    {
                        string[] data = l.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (data.Length == 2 && data[0] == "State")
                            return data[1];
                    }
                }
            }
            catch (Exception)
            {
            }
            return "not found";
        }

        public Dictionary<string, List<string>> getVisibleWifi()
        {
            return getVisibleWifiNative();
        }
        #endregion

        /// <summary>
        /// Lists each adapter's visible SSIDs, without duplicates, keyed by adapter name. One try
        /// covers all adapters, so an error returns the dictionary as built so far, without the
        /// adapters that follow.
        /// </summary>
        private Dictionary<string, List<string>> getVisibleWifiNative()
        {
            lock (m_lockFun)
            {
                Dictionary<string, List<string>> res = new Dictionary<string, List<string>>();
                try
                {
                    foreach (WlanClient.WlanInterface wlanIface in m_wlanIfaces.Values)
                    {
                        string key = wlanIface.InterfaceName;
                        res.Add(key, new List<string>());

                        Wlan.WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(
                            Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles | 
                            Wlan.WlanGetAvailableNetworkFlags.IncludeAllManualHiddenProfiles);
                        
                        foreach (Wlan.WlanAvailableNetwork network in networks)
                        {
                            // Each SSID byte becomes one char, and the string is then cut to
                            // SSIDLength so that the unused rest of the fixed-size buffer is
                            // dropped.
                            string ssid = new string(network.dot11Ssid.SSID.Select(x => (char)x).ToArray());
                            ssid = ssid.Substring(0, (int)network.dot11Ssid.SSIDLength);
                            if (!res[key].Contains(ssid))
                                res[key].Add(ssid);
                        }
                    }
                }
                catch (Exception)
                { }
                return res;
            }
        }

        /// <summary>
        /// Same listing for one adapter, but with no exception handling, so an API error reaches
        /// the caller.
        /// </summary>
        private List<string> getVisibleWifiNative(WlanClient.WlanInterface wlan)
        {
            lock (m_lockFun)
            {
                List<string> res = new List<string>();
                Wlan.WlanAvailableNetwork[] networks = wlan.GetAvailableNetworkList(
                    Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles |
                    Wlan.WlanGetAvailableNetworkFlags.IncludeAllManualHiddenProfiles);

                foreach (Wlan.WlanAvailableNetwork network in networks)
                {
                    string ssid = new string(network.dot11Ssid.SSID.Select(x => (char)x).ToArray());
                    ssid = ssid.Substring(0, (int)network.dot11Ssid.SSIDLength);
                    if (!res.Contains(ssid))
                        res.Add(ssid);
                }
                return res;
            }
        }

        /// <summary>
        /// True when the adapter has a profile whose name equals ssID; a null profile list gives
        /// false.
        /// </summary>
        private bool isConnectionPossible(WlanClient.WlanInterface wlan, string ssID)
        {
            List<string> nets = getVisibleWifiNative(wlan);

            Wlan.WlanProfileInfo[] profileInfos = wlan.GetProfiles();
            if (profileInfos == null)
                return false;
            foreach (Wlan.WlanProfileInfo i in profileInfos)
                if (i.profileName == ssID)
                    return true;
            return false;
        }

        public bool hasProfile(WlanClient.WlanInterface wlan, string ssid)
        { 
            Wlan.WlanProfileInfo[] profileInfos = wlan.GetProfiles();
            foreach (Wlan.WlanProfileInfo i in profileInfos)
                if (i.profileName == ssid)
                    return true;
            return false;
        }

        /// <summary>
        /// Picks a visible SSID on the named adapter that matches a mask; when auto is true, only
        /// masks with Auto set count. The break leaves only the mask loop, so the last match in
        /// scan order wins: a prefix mask "Lab" over [Lab-1, Home, Lab-2] gives Lab-2.
        /// </summary>
        public string isConnectionPossible(string iName, SSID[] ssIDs, bool auto = false)
        {
            lock (m_lockConnectionPossible)
            {
                string ssid = null;
                WlanClient.WlanInterface wlan = m_wlanIfaces[iName];
                foreach (string vi in getVisibleWifiNative(wlan))
                {
                    Log.WriteLine("vi=" + vi);
                    foreach (SSID ssid_mask in ssIDs)
                        if (!auto || ssid_mask.Auto)
                            if (ssid_mask.Exact && vi == ssid_mask.Name || !ssid_mask.Exact && vi.StartsWith(ssid_mask.Name))
                            {
                                ssid = vi;
                                break;
                            }
                }
                Log.WriteLine(ssid == null ? "ssid == null" : ssid);
                // Reads as: if there is no match or GetPass is set, return ssid as it is;
                // otherwise return ssid only if hasProfile finds it.
                return ssid == null || CanGetPass ? ssid : hasProfile(wlan, ssid) ? ssid : null;
            }
        }

        public List<string> getProfiles(string iName)
        {
            lock (m_lockFun)
            {
                List<string> profiles = new List<string>();
                WlanClient.WlanInterface wlan = m_wlanIfaces[iName];
                Wlan.WlanProfileInfo[] profileInfos = wlan.GetProfiles();
                foreach (Wlan.WlanProfileInfo i in profileInfos)
                    profiles.Add(i.profileName);
                return profiles;
            }
        }

        /// <summary>
        /// Joins through a stored profile and waits up to timeout milliseconds. A null _profName is
        /// first filled from a profile named exactly ssID; if it is still empty, nothing is
        /// attempted. The join itself always names ssID as the profile.
        /// </summary>
        private bool Connect(WlanClient.WlanInterface wlan, string ssID, ref string _profName, int timeout = 10000)
        {
            if (ssID == null)
            {
                _profName = null;
                return false;
            }
            if (_profName == null)
            {
                Wlan.WlanProfileInfo[] profileInfos = wlan.GetProfiles();
                foreach (Wlan.WlanProfileInfo i in profileInfos)
                    if (i.profileName == ssID)
                    {
                        _profName = i.profileName;
                        break;
                    }
            }
            if (string.IsNullOrEmpty(_profName))
                return false;
            return wlan.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, ssID, timeout);
        }

        /// <summary>
        /// One-shot join: picks a visible SSID matching any mask, ignoring Auto, by the same
        /// last-match rule, and joins it only if a profile with exactly that name exists.
        /// m_Interface and ConnectedSSID stay unchanged.
        /// </summary>
        public bool Connect(string iName, SSID[] ssIDs, int timeout = 10000)
        {
            string ssid = null;
            WlanClient.WlanInterface wlan = m_wlanIfaces[iName];
            foreach (string vi in getVisibleWifiNative(wlan))
                foreach (SSID ssid_mask in ssIDs)
                    if (ssid_mask.Exact && vi == ssid_mask.Name || !ssid_mask.Exact && vi.StartsWith(ssid_mask.Name))
                    {
                        ssid = vi;
                        break;
                    }
            if (ssid == null)
                return false;


            Wlan.WlanProfileInfo[] profileInfos = wlan.GetProfiles();
            foreach (Wlan.WlanProfileInfo i in profileInfos)
                if (i.profileName == ssid)
                    return wlan.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, ssid, timeout);
            return false;
        }

        private bool isConnected(WlanClient.WlanInterface i, string ssid)
        {
            try
            {
                return i != null &&
                   i.InterfaceState == Wlan.WlanInterfaceState.Connected &&
                   i.CurrentConnection.profileName == ssid;
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects, across all adapters, the SSID isConnectionPossible would pick from all masks,
        /// with Auto ignored, each listed once.
        /// </summary>
        public List<string> AllFilteredWiFi()
        {
            List<string> result = new List<string>();
            foreach (WlanClient.WlanInterface iFace in m_wlanIfaces.Values)
            {
                string _profile_name = isConnectionPossible(iFace.InterfaceName, m_ssids);
                if (_profile_name != null && !result.Contains(_profile_name))
                    result.Add(_profile_name);
            }
            return result;
        }

        /// <summary>
        /// Builds one line per adapter, e.g. "Wi-Fi: Status= Connected SSID=Home", joined by CRLF;
        /// the SSID part appears only when the adapter is connected and the name can be read.
        /// </summary>
        public string ConnectionInfo()
        {
            lock (this)
            {
                string ret = "";
                foreach (WlanClient.WlanInterface iFace in m_wlanIfaces.Values)
                {
                    if (ret != "")
                        ret += "\r\n";
                    ret += iFace.InterfaceName;
                    Wlan.WlanInterfaceState state = iFace.InterfaceState;
                    ret += ": Status= " + state;

                    if (state == Wlan.WlanInterfaceState.Connected)
                    {
                        string ssid = "?";
                        try { ssid = iFace.CurrentConnection.profileName; ret += " SSID=" + ssid; }
                        catch (Exception) { }
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the first adapter joined to a mask-matching profile, with that profile's name;
        /// null for both when none is.
        /// </summary>
        public string IsConnected(out WlanClient.WlanInterface _iFace)
        {
            lock (this)
            {
                foreach (WlanClient.WlanInterface iFace in m_wlanIfaces.Values)
                {
                    string ssid;
                    if (isConnectedTo(iFace, m_ssids, out ssid))
                    {
                        _iFace = iFace;
                        return ssid;
                    }
                }
                _iFace = null;
                return null;
            }
        }

        /// <summary>
        /// Chooses and joins an adapter for CheckState after a one-second pause. An adapter already
        /// joined to a matching profile is returned without rejoining. Otherwise adapters with an
        /// auto-eligible visible SSID become candidates. With none, all adapters are rescanned (up
        /// to 10 s each) for later polls, and false is returned.
        /// </summary>
        private bool autoConnect(SSID[] ssIDs, out WlanClient.WlanInterface _iFace, out string _ssid)
        {
            _iFace = null;
            _ssid = null;
            try
            {
                Thread.Sleep(1000);
                List<WlanClient.WlanInterface> canConnect = new List<WlanClient.WlanInterface>();
                foreach (WlanClient.WlanInterface iFace in m_wlanIfaces.Values)
                {
                    if (isConnectedTo(iFace, ssIDs, out _ssid))
                    {
                        _iFace = iFace;
                        return true;
                    }
                    else if (isConnectionPossible(iFace.InterfaceName, ssIDs, true) != null)
                        canConnect.Add(iFace);
                }
                if (canConnect.Count == 0)
                {
                    ScanSynchronously(10000);
                    Log.WriteLine("canConnect.Count == 0");
                    return false;
                }
                // Takes the first candidate that is not joined to anything; with m_disconnect set,
                // the first candidate is taken even if it is joined elsewhere.
                foreach (WlanClient.WlanInterface iFace in canConnect)
                    if (m_disconnect || iFace.InterfaceState != Wlan.WlanInterfaceState.Connected)
                    {
                        _iFace = iFace;
                        break;
                    }
                if (_iFace == null)
                    return false;
                string connectToSsid = isConnectionPossible(_iFace.InterfaceName, ssIDs, true);
                if (connectToSsid == null)
                {
                    Log.WriteLine("!isConnectionPossible");
                    return false;
                }
                // Without GetPass, an SSID lacking a profile never becomes a candidate. With it, a
                // passphrase is requested and a WPA2 profile for all users is stored, replacing
                // one of the same name.
                if (!hasProfile(_iFace, connectToSsid) && CanGetPass)
                {
                    string pp = GetPass(connectToSsid);
                    if (string.IsNullOrEmpty(pp))
                        return false;
                    string newProfile = CreateProfile(connectToSsid, pp);
                    _iFace.SetProfile(Wlan.WlanProfileFlags.AllUser, newProfile, true);
                }
                // _ssid is set before the join so that, if the join fails, CheckState keeps this
                // SSID and adapter and retries them.
                _ssid = connectToSsid;
                return _iFace.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, connectToSsid, 10000);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the current connection's profile name, not the broadcast SSID, with each mask;
        /// true on the first match.
        /// </summary>
        private bool isConnectedTo(WlanClient.WlanInterface iFace, SSID[] ssIDs)
        {
            if (iFace.InterfaceState != Wlan.WlanInterfaceState.Connected)
                return false;
            foreach (SSID ssid_mask in ssIDs)
            {
                string ssid = iFace.CurrentConnection.profileName;
                if (ssid_mask.Exact && ssid == ssid_mask.Name || !ssid_mask.Exact && ssid.StartsWith(ssid_mask.Name))
                {
                    return true;
                }
            }
            return false;
        }

        public bool isConnectedTo()
        {
            if (m_Interface == null)
                return false;
            if (m_Interface.InterfaceState != Wlan.WlanInterfaceState.Connected)
                return false;
            return m_Interface.CurrentConnection.profileName == ConnectedSSID;
        }

        /// <summary>
        /// Returns the tracked SSID only while the tracked adapter is joined to a profile of that
        /// name; otherwise an empty string.
        /// </summary>
        public string connectedTo()
        {
            lock (this)
            {
                if (m_Interface == null)
                    return "";
                if (m_Interface.InterfaceState != Wlan.WlanInterfaceState.Connected)
                    return "";
                if (m_Interface.CurrentConnection.profileName != ConnectedSSID)
                    return "";
                return ConnectedSSID;
            }
        }

        private bool isConnectedTo(WlanClient.WlanInterface iFace, SSID[] ssIDs, out string _ssid)
        {
            _ssid = null;
            if (iFace == null)
                return false;

            if (iFace.InterfaceState != Wlan.WlanInterfaceState.Connected)
                return false;

            foreach (SSID ssid_mask in ssIDs)
            {
                string ssid = iFace.CurrentConnection.profileName;
                if (ssid_mask.Exact && ssid == ssid_mask.Name || !ssid_mask.Exact && ssid.StartsWith(ssid_mask.Name))
                {
                    _ssid = ssid;
                    return true;
                }
            }
            _ssid = null;
            return false;
        }

        private string ConnectedInterface(SSID[] ssIDs)
        {
            List<WlanClient.WlanInterface> canConnect = new List<WlanClient.WlanInterface>();
            foreach (WlanClient.WlanInterface iFace in m_wlanIfaces.Values)
            {
                if (isConnectedTo(iFace, ssIDs))
                    return iFace.InterfaceName;
            }
            return null;
        }
        /// <summary>
        /// Disconnects the tracked adapter and logs the change before State becomes UNDEFINED.
        /// m_Interface and ConnectedSSID stay set, so while a profile of that name exists, the next
        /// poll rejoins it unless Stop was called.
        /// </summary>
        public bool Disconnect()
        {
            if (m_Interface == null)
                return false;
            if (Disconnect(m_Interface.InterfaceName))
            {
                Writer(string.Format("Disconnect: WiFi state changed from {0} to {1}", State, WIFI_STATE.UNDEFINED));
                State = WIFI_STATE.UNDEFINED;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs netsh to disconnect one adapter; double quotes are removed so the name cannot end
        /// the quoted argument early. Success means the output contains lowercase "success".
        /// </summary>
        private bool Disconnect(string iName)
        {
            string safeName = (iName ?? string.Empty).Replace("\"", string.Empty);
            string args = string.Format("wlan disconnect interface=\"{0}\"", safeName);
            Process p = new Process();
            p.StartInfo.FileName = "netsh.exe";
            p.StartInfo.Arguments = args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.WaitForExit();
            string output = p.StandardOutput.ReadToEnd();
            p.Dispose();
            return output.IndexOf("success") >= 0;
        }

        /// <summary>
        /// Sends one ping to the gateway address of setting WiFiManager.Gateway; "= 0 (" matches the
        /// "Lost = 0 (0% loss)" summary. The output is logged only when the result changes.
        /// </summary>
        private bool DhcpReady()
        {
            Process p = new Process();
            p.StartInfo.FileName = "ping.exe";
            p.StartInfo.Arguments = AppConfig.GetString("WiFiManager.Gateway", "192.168.123.1") + " -n 1";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.WaitForExit();
            string output = p.StandardOutput.ReadToEnd();
            p.Dispose();
            bool ret = output.IndexOf("= 0 (") >= 0;
            if (m_prevDhcpReady != ret)
            {
                Writer(output);
                m_prevDhcpReady = ret;
            }
            return ret;
        }
        #region Scan

        /// <summary>
        /// Scans each adapter in turn while holding m_lockFun, passing the full timeout to every
        /// adapter.
        /// </summary>
        public void ScanSynchronously(int connectTimeout)
        {
            lock (m_lockFun)
            {
                foreach (WlanClient.WlanInterface wlanIface in m_wlanIfaces.Values)
                    wlanIface.ScanSynchronously(connectTimeout);
            }
        }

        #endregion
    }
}
