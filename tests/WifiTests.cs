using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using norlania.lib.wifi;
using Xunit;

namespace SurphSLAMService.Tests
{
    public class WifiTests
    {
        private static WiFiManager Manager()
        {
            lock (WlanClient.Adapters)
            {
                WlanClient.Adapters.Clear();
                WlanClient.Adapters.Add(new WlanClient.WlanInterface("wlan0", "Office", "Scan-042"));
            }
            return new WiFiManager();
        }

        private static SSID[] Masks(string name, bool exact)
        {
            return new[] { new SSID { Name = name, Exact = exact, Auto = true } };
        }

        [Fact]
        public void ListsVisibleNetworks()
        {
            WiFiManager m = Manager();
            Assert.Equal(1, m.NInterfaces);
            Assert.Equal(new[] { "Office", "Scan-042" }, m.getVisibleWifi()["wlan0"]);
        }

        [Fact]
        public void ConnectsBySsidWithProfileAndFailsOnAbsentSsid()
        {
            WiFiManager m = Manager();
            WlanClient.Adapters[0].SetProfile(Wlan.WlanProfileFlags.AllUser,
                "<WLANProfile><name>Scan-042</name><SSIDConfig><SSID><name>Scan-042</name></SSID></SSIDConfig></WLANProfile>", true);
            Assert.False(m.Connect("wlan0", Masks("Lab", true)));
            Assert.True(m.Connect("wlan0", Masks("Scan-", false)));
            Assert.Equal("Scan-042", m.getConnectedSSID("wlan0"));
        }

        [Fact]
        public void AutoConnectReportsStateAndDisconnects()
        {
            WiFiManager m = Manager();
            m.Writer = s => { };
            m.GetPass = s => "pa&ss";
            try
            {
                m.Init(Masks("Scan-", false), false, false);
                for (int i = 0; i < 50 && WiFiManager.State != WIFI_STATE.CONNECTED; i++)
                    Thread.Sleep(200);
                Assert.Equal(WIFI_STATE.CONNECTED, WiFiManager.State);
                Assert.Equal("Scan-042", m.connectedTo());
                Assert.Equal("wlan0: Status= Connected SSID=Scan-042", m.ConnectionInfo());
            }
            finally
            {
                m.Stop();
            }
            Environment.SetEnvironmentVariable("PATH", NetshDir() + ":" + Environment.GetEnvironmentVariable("PATH"));
            Assert.True(m.Disconnect());
            Assert.Equal(WIFI_STATE.UNDEFINED, WiFiManager.State);
            Assert.Equal("wlan0: Status= Disconnected", m.ConnectionInfo());
        }

        private static string NetshDir([CallerFilePath] string src = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(src)), "stubs", "netsh");
        }
    }
}
