/*
 * Exercises WiFiManager against WlanClient.Adapters, which Manager refills with one interface,
 * wlan0, seeing Office and Scan-042. Connect is tried directly with exact and non-exact masks.
 * Init starts automatic connection, which the tests poll through the static WiFiManager.State
 * before calling Stop. The gateway test reruns its check in a second AppDomain with a rewritten
 * configuration file. OnPath puts stub commands first on the process PATH for the rest of the
 * process.
 */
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
            // Clear and Add run under the list's lock, so code that locks it never sees it empty
            // between the two.
            lock (WlanClient.Adapters)
            {
                WlanClient.Adapters.Clear();
                WlanClient.Adapters.Add(new WlanClient.WlanInterface("wlan0", "Office", "Scan-042"));
            }
            return new WiFiManager();
        }

        private static SSID[] Masks(string name, bool exact)
        {
            // With Exact false, Scan- still matches Scan-042 in the tests below.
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
            // A profile for Scan-042 is stored first. Lab fails because wlan0 does not see it,
            // while the non-exact Scan- mask reaches Scan-042.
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
            // The passphrase holds an ampersand, a character XML reserves; auto-connect must still
            // succeed with it.
            m.GetPass = s => "pa&ss";
            try
            {
                m.Init(Masks("Scan-", false), false, false);
                // Polls up to 50 times at 200 ms, about 10 s, since Init connects in the
                // background.
                for (int i = 0; i < 50 && WiFiManager.State != WIFI_STATE.CONNECTED; i++)
                    Thread.Sleep(200);
                Assert.Equal(WIFI_STATE.CONNECTED, WiFiManager.State);
                Assert.Equal("Scan-042", m.connectedTo());
                Assert.Equal("wlan0: Status= Connected SSID=Scan-042", m.ConnectionInfo());
            }
            finally
            {
                // Stop sits in finally so the background work ends even when an assert fails.
                m.Stop();
            }
            // A netsh stub goes on PATH before Disconnect, which must then reset State to
            // UNDEFINED.
            OnPath("netsh");
            Assert.True(m.Disconnect());
            Assert.Equal(WIFI_STATE.UNDEFINED, WiFiManager.State);
            Assert.Equal("wlan0: Status= Disconnected", m.ConnectionInfo());
        }

        [Fact]
        public void AutoConnectTriesAgainAfterAnEmptyPassphrase()
        {
            WiFiManager m = Manager();
            m.Writer = s => { };
            int asked = 0;
            // The first call returns an empty passphrase and later calls return pass, so CONNECTED
            // is reached only if Init asks again.
            m.GetPass = s => asked++ == 0 ? "" : "pass";
            try
            {
                m.Init(Masks("Scan-", false), false, false);
                for (int i = 0; i < 50 && WiFiManager.State != WIFI_STATE.CONNECTED; i++)
                    Thread.Sleep(200);
                Assert.Equal(WIFI_STATE.CONNECTED, WiFiManager.State);
            }
            finally
            {
                m.Stop();
            }
        }

        [Fact]
        public void GatewayCheckGivesConnectedOnlyWhenGatewayAnswers()
        {
            // With the ping stub on PATH and the unchanged configuration, the check in this domain
            // reaches CONNECTED.
            OnPath("ping");
            GatewayCheck();
            Assert.Equal(WIFI_STATE.CONNECTED, WiFiManager.State);
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            string cfg = setup.ConfigurationFile;
            setup.ConfigurationFile = Path.GetTempFileName();
            AppDomain d = null;
            try
            {
                // Limited broadcast: ping refuses it at once and sends nothing.
                File.WriteAllText(setup.ConfigurationFile, File.ReadAllText(cfg).Replace("\"127.0.0.1\"", "\"255.255.255.255\""));
                // Statics are per AppDomain, so the new domain keeps its own WiFiManager.State,
                // which is read back through GetData.
                d = AppDomain.CreateDomain("gateway", null, setup);
                d.DoCallBack(GatewayCheck);
                Assert.Equal(WIFI_STATE.VISIBLE, d.GetData("state"));
            }
            finally
            {
                File.Delete(setup.ConfigurationFile);
                if (d != null)
                    AppDomain.Unload(d);
            }
        }

        private static void GatewayCheck()
        {
            WiFiManager m = Manager();
            m.Writer = s => { };
            m.GetPass = s => "pass";
            // The loop waits only while State is UNDEFINED, so it stops at the first state
            // reached, CONNECTED or VISIBLE.
            m.Init(Masks("Scan-", false), true, false);
            for (int i = 0; i < 50 && WiFiManager.State == WIFI_STATE.UNDEFINED; i++)
                Thread.Sleep(200);
            m.Stop();
            // Stores the state as domain data so a caller in another AppDomain can read it.
            AppDomain.CurrentDomain.SetData("state", WiFiManager.State);
        }

        private static void OnPath(string stub, [CallerFilePath] string src = "")
        {
            string dir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(src)), "stubs", stub);
            // Prepends the stub folder, found beside the tests folder, to the process PATH, and
            // the change is never reverted.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
    }
}
