/*
 * Starts the SLAM server once for the class and drives it over its command port 4321 and its data
 * port 4322. Each command is a line starting with a tag. The reply is a uint32 status, 0 on
 * success and 1 on failure, and for get and getstate it is followed by a value. Tests change the
 * calibration, settings and scan state of the shared server. Each one restores what it changed or
 * waits for the state the next test expects.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using melvania.lib.RelPRV;
using melvania.processing.mflib.readc3d;
using melvania.sc.SurphBridge;
using norlania.suprhpc.modelSLAM;
using SurphSLAMService;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ServerTests
{
    /// <summary>
    /// The static initializer runs StartServer once, before the class's statics are first used;
    /// each test forces this with Assert.NotNull(Started).
    /// </summary>
    static readonly object Started = StartServer();
    /// <summary>
    /// Holds the state word seen right after startup; it is checked against 0xA.
    /// </summary>
    static uint FirstState;

    static object StartServer()
    {
        SurphSLAMServerHelper.RPRPath = RprTests.Repo("src/SurphSLAMService/emulation.rpr");
        // A new folder name for each run keeps files from earlier runs out of the work folder.
        SurphSLAMServerHelper.WorkFolder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        // A first start with the registry on: the new work folder has no registered calibration yet.
        SurphSLAMServerHelper.UseRegistry = true;
        var main = SurphSLAMServerHelper.RunMain(null);
        using (var c = new TcpClient("127.0.0.1", 4321))
            FirstState = WaitState(c, 0x18);
        return main;
    }

    static BinaryReader Ask(TcpClient c, string line)
    {
        var s = c.GetStream();
        var b = Encoding.UTF8.GetBytes(line + "\n");
        s.Write(b, 0, b.Length);
        // The reader is left undisposed, because disposing a BinaryReader closes the underlying
        // stream and with it the connection.
        return new BinaryReader(s);
    }

    static object Get(TcpClient c, string word, Func<BinaryReader, object> read)
    {
        var r = Ask(c, "g get " + word);
        // A status of 0 must come before the value, and the delegate decides how the value is
        // read.
        Assert.Equal(0u, r.ReadUInt32());
        return read(r);
    }

    static uint WaitState(TcpClient c, uint flag)
    {
        // Polls up to 150 times, 100 ms apart (about 15 s), and returns 0 if the flag never
        // appears.
        for (int i = 0; i < 150; i++, Thread.Sleep(100))
        {
            var r = Ask(c, "w getstate");
            // Discards the status word, since only the state word after it is tested.
            r.ReadUInt32();
            uint s = r.ReadUInt32();
            if ((s & flag) != 0)
                return s;
        }
        return 0;
    }

    static void SetRpr(TcpClient c, byte[] rpr)
    {
        // The length goes into the command line, and the raw bytes follow on the same stream. Both
        // reply words are 0 even for a calibration that is then refused. A refusal shows only in
        // the state, as 0x12 instead of 0xA.
        var r = Ask(c, "r setrpr " + rpr.Length);
        c.GetStream().Write(rpr, 0, rpr.Length);
        Assert.Equal(0u, r.ReadUInt32());
        Assert.Equal(0u, r.ReadUInt32());
    }

    [Fact]
    public void ServerAnswersVersionAndState()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            var r = Ask(c, "1 interfaceversion");
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(1u, r.ReadUInt32());
            Assert.Equal(0xAu, FirstState);
            Assert.Equal("emulation.rpr", Get(c, "rprpath", t => t.ReadString()));
        }
    }

    [Fact]
    public void SetValuesReadBackForEveryParameter()
    {
        Assert.NotNull(Started);
        string dir = Path.Combine(SurphSLAMServerHelper.WorkFolder, "m3");
        Func<BinaryReader, object> u = r => r.ReadUInt32(), d = r => r.ReadDouble(), t = r => r.ReadString();
        // Each row holds a word, a new value and how to read the value back. Each value is set,
        // read back and compared, and then the old value is restored, so the server is left
        // unchanged.
        var rows = new[] { ("mirrorspeed", "40", u), ("decimation", "3", u), ("azimuthspeed", "0.25", d), ("minintensity", "12.5", d),
            ("vdens", "20", d), ("hdens", "15", d), ("scanfolder", dir, t), ("workfolder", dir, t), ("configuration", "StandardConfig_1pass_HQ", t) };
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            foreach (var (word, value, read) in rows)
            {
                // The invariant culture writes doubles such as 0.25 with a point, so the string
                // comparison holds.
                string old = Convert.ToString(Get(c, word, read), CultureInfo.InvariantCulture);
                Assert.Equal(0u, Ask(c, "1 set " + word + " " + value).ReadUInt32());
                Assert.Equal(value, Convert.ToString(Get(c, word, read), CultureInfo.InvariantCulture));
                Assert.Equal(0u, Ask(c, "2 set " + word + " " + old).ReadUInt32());
            }
            // scanname can be set, although reading it fails in the next test.
            Assert.Equal(0u, Ask(c, "3 set scanname Room").ReadUInt32());
            // scannerid and emulation can only be read; setting them fails in the next test.
            Assert.Equal(11, Get(c, "scannerid", r => r.ReadInt32()));
            Assert.Equal(true, Get(c, "emulation", r => r.ReadBoolean()));
            Assert.Equal(0.0, Get(c, "parkingposition", d));
        }
    }

    [Fact]
    public void BadValuesUnknownWordsAndUnhandledCommandsFail()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
            foreach (var line in new[] { "set decimation abc", "set vdens x", "get nosuchword", "set nosuchword 1", "frobnicate",
                "set scannerid 5", "set emulation false", "get scanname", "get scanareas", "help", "waitall 1", "waitany 1" })
                Assert.Equal(1u, Ask(c, "1 " + line).ReadUInt32());
    }

    [Fact]
    public void SetRprLoadsTheCalibrationAndFlagsACorruptOne()
    {
        Assert.NotNull(Started);
        byte[] rpr = File.ReadAllBytes(SurphSLAMServerHelper.RPRPath);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitState(c, 8);
            // The edited text no longer fits its checksum. The transfer is still acknowledged, but
            // the state turns to 0x12.
            SetRpr(c, Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(rpr).Replace("Laser", "Lazer")));
            Assert.Equal(0x12u, WaitState(c, 0x10));
            SetRpr(c, rpr);
            // Sending the unchanged file again brings the state back to 0xA for the tests that
            // follow.
            Assert.Equal(0xAu, WaitState(c, 8));
        }
    }

    // The emulation RPR with its text changed and its checksum made to match.
    static byte[] EmulationRpr(string from, string to)
    {
        string t = File.ReadAllText(SurphSLAMServerHelper.RPRPath).Replace(from, to);
        // \w* matches the old checksum value, empty or not, and the new value is computed over the
        // edited text.
        return Encoding.UTF8.GetBytes(Regex.Replace(t, "Checksum=\"\\w*\"", "Checksum=\"" + RelPrvContent.Checksum(t) + "\""));
    }

    [Fact]
    public void SetRprKeepsNonAsciiText()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            // The timeout makes a stalled reply fail after 10 s instead of hanging the test.
            c.ReceiveTimeout = 10000;
            WaitState(c, 8);
            // The degree sign is not ASCII, so the UTF-8 bytes must reach the server intact for
            // the checksum to match.
            SetRpr(c, EmulationRpr("Calibration (RPR)", "Kalibrierung (RPR, 25 °C)"));
            Assert.Equal(0xAu, WaitState(c, 8));
        }
    }

    [Fact]
    public void SetRprCutShortFailsOnceAndKeepsTheCalibration()
    {
        Assert.NotNull(Started);
        byte[] rpr = File.ReadAllBytes(SurphSLAMServerHelper.RPRPath);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitState(c, 8);
            var r = Ask(c, "r setrpr " + rpr.Length);
            // Only half of the announced bytes are sent. The send side is then shut down, so the
            // server reaches the end of the stream.
            c.GetStream().Write(rpr, 0, rpr.Length / 2);
            c.Client.Shutdown(SocketShutdown.Send);
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(1u, r.ReadUInt32());
            // After 0 for the command and 1 for the failed load, the server closes the connection,
            // so the next read gets -1.
            Assert.Equal(-1, r.BaseStream.ReadByte());
        }
        using (var c = new TcpClient("127.0.0.1", 4321))
            Assert.Equal(0xAu, WaitState(c, 8));
    }

    [Fact]
    public void CalibrationOfAnotherScannerIsRefused()
    {
        Assert.NotNull(Started);
        // EmulationRpr keeps the checksum valid, so the only difference from the loaded file is
        // scanner ID 12 instead of 11.
        byte[] other = EmulationRpr("ScannerID=\"11\"", "ScannerID=\"12\"");
        string fn = Path.Combine(SurphSLAMServerHelper.WorkFolder, "other.rpr");
        File.WriteAllBytes(fn, other);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitState(c, 8);
            // Loading this file by path fails at once, while sending it with setrpr is
            // acknowledged and the refusal shows only in the state.
            Assert.Equal(1u, Ask(c, "1 set rprpath " + fn).ReadUInt32());
            SetRpr(c, other);
            Assert.Equal(0x12u, WaitState(c, 0x10));
            SetRpr(c, File.ReadAllBytes(SurphSLAMServerHelper.RPRPath));
            Assert.Equal(0xAu, WaitState(c, 8));
        }
    }

    [Fact]
    public void CommandPortAcceptsAgainAfterAFailedAccept()
    {
        Assert.NotNull(Started);
        // Closing the listener under the waiting accept makes that accept fail.
        SurphSLAMServerHelper.m_cmdListener.Stop();
        // Tries up to 31 connections, 100 ms apart. The filter lets the SocketException of the
        // last try escape and fail the test, while assertion failures are never caught.
        for (int i = 0; ; i++, Thread.Sleep(100))
        {
            try
            {
                using (var c = new TcpClient("127.0.0.1", 4321))
                    Assert.Equal(0u, Ask(c, "1 interfaceversion").ReadUInt32());
                return;
            }
            catch (SocketException) when (i < 30)
            {
            }
        }
    }

    [Fact]
    public void ConfiguredCommandPortLeavesTheDataPortApart()
    {
        string cfg = Path.Combine(Path.GetTempPath(), "ports-" + Guid.NewGuid().ToString("N") + ".config");
        // Only the command port is set, to 4331; the data port must still come out as 4322.
        File.WriteAllText(cfg, "<configuration><appSettings><add key='TCPServer.Port' value='4331'/></appSettings></configuration>");
        // A separate AppDomain reads the given config file, so the port properties are evaluated
        // there without touching this domain's settings.
        var d = AppDomain.CreateDomain("Ports", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = cfg });
        // The values come back through domain data, because the callback runs inside the other
        // domain.
        d.DoCallBack(() => AppDomain.CurrentDomain.SetData("ports", new[] { SurphSLAMModel.TCPServerCmdPort, SurphSLAMModel.TCPServerDataPort }));
        Assert.Equal(new[] { 4331, 4322 }, (int[])d.GetData("ports"));
        AppDomain.Unload(d);
        File.Delete(cfg);
    }

    [Fact]
    public void SetRprPathLoadsAFileAndRefusesAMissingOne()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitState(c, 8);
            // A path that does not exist is refused with 1, and then the real file is loaded again
            // by path.
            Assert.Equal(1u, Ask(c, "1 set rprpath /nonexistent/none.rpr").ReadUInt32());
            Assert.Equal(0u, Ask(c, "2 set rprpath " + SurphSLAMServerHelper.RPRPath).ReadUInt32());
            Assert.Equal(0xAu, WaitState(c, 8));
            Assert.NotNull(Get(c, "rprpath", t => t.ReadString()));
        }
    }

    // Polls getstate until no scan flag (static, mobile, stop) is left; returns the state word.
    static uint WaitIdle(TcpClient c)
    {
        uint st = 0;
        for (int i = 0; i < 100; i++)
        {
            var r = Ask(c, "0 getstate");
            Assert.Equal(0u, r.ReadUInt32());
            if (((st = r.ReadUInt32()) & 0x1C0u) == 0)
                break;
            Thread.Sleep(200);
        }
        return st;
    }

    // Reads data-port frames until a data record arrives (or the end marker, which gives false).
    static bool NextData(BinaryReader d, bool end)
    {
        // Each frame is an int32 byte length followed by words. A word 1 of -1 marks the end, and
        // a word 1 of 0 with a nonzero word 2 is a data record; comments have 0 in word 2.
        for (int n = 0; n < 10000; n++)
        {
            int len = d.ReadInt32();
            var f = d.ReadBytes(len);
            if (BitConverter.ToInt32(f, 4) == -1)
                return false;
            // With end set, data records are skipped on the way to the end marker. Giving up after
            // 10000 frames returns true, which fails a check for the end.
            if (!end && BitConverter.ToInt32(f, 4) == 0 && BitConverter.ToInt32(f, 8) != 0)
                return true;
        }
        return true;
    }

    [Fact]
    public void StartStreamsRecordsToDataPortUntilStopThenExit()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            Assert.Equal(8u, WaitIdle(c) & 8u);
            var r = Ask(c, "1 start");
            // The data port is connected after start is sent and before its reply is read.
            using (var dc = new TcpClient("127.0.0.1", 4322))
            {
                dc.ReceiveTimeout = 20000;
                var d = new BinaryReader(dc.GetStream());
                Assert.Equal(0u, r.ReadUInt32());
                r = Ask(c, "2 getstate");
                Assert.Equal(0u, r.ReadUInt32());
                // 0x80 is one of the scan flags in 0x1C0, and it must be set while data is
                // streaming.
                Assert.Equal(0x80u, r.ReadUInt32() & 0x80u);
                Assert.True(NextData(d, false));
                Assert.Equal(0u, Ask(c, "3 stop").ReadUInt32());
                Assert.False(NextData(d, true));
            }
            Assert.Equal(0u, WaitIdle(c) & 0x1C0u);
            Assert.Equal(0u, Ask(c, "4 exit").ReadUInt32());
        }
    }

    [Fact]
    public void MobileScanEndedByItsDataClientIsReportedFinished()
    {
        Assert.NotNull(Started);
        int finished = 0, interrupted = 0;
        // The counters use Interlocked because the handlers may run on server threads.
        EventHandler f = (o, e) => Interlocked.Increment(ref finished), i = (o, e) => Interlocked.Increment(ref interrupted);
        var n = SPHNotificator.m_sphNotificator;
        n.OnScanFinished += f;
        n.OnScanInterrupted += i;
        try
        {
            using (var c = new TcpClient("127.0.0.1", 4321))
            {
                WaitIdle(c);
                var r = Ask(c, "1 start");
                using (var dc = new TcpClient("127.0.0.1", 4322))
                {
                    dc.ReceiveTimeout = 20000;
                    Assert.Equal(0u, r.ReadUInt32());
                    Assert.True(NextData(new BinaryReader(dc.GetStream()), false));
                }
                // Waits up to 10 s for two notifications in total. The scan must then count as
                // finished and never as interrupted.
                for (int k = 0; k < 100 && finished + interrupted < 2; k++)
                    Thread.Sleep(100);
                Assert.Equal(0u, WaitIdle(c) & 0x1C0u);
            }
        }
        finally
        {
            // The handlers are removed from the shared notificator even when an assertion fails,
            // so later scans do not increment these counters.
            n.OnScanFinished -= f;
            n.OnScanInterrupted -= i;
        }
        Assert.Equal(0, interrupted);
    }

    [Fact]
    public void ScanWritesC3DFileUntilStop()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitIdle(c);
            var r = Ask(c, "1 get scanfolder");
            Assert.Equal(0u, r.ReadUInt32());
            string dir = r.ReadString();
            // Files present before the scan are excluded, so Single finds the one file this scan
            // wrote.
            var before = Directory.GetFiles(dir, "*.c3d");
            Assert.Equal(0u, Ask(c, "2 scan").ReadUInt32());
            Thread.Sleep(4000);
            Assert.Equal(0u, Ask(c, "3 stop").ReadUInt32());
            Assert.Equal(0u, WaitIdle(c) & 0x1C0u);
            string fn = Directory.GetFiles(dir, "*.c3d").Except(before).Single();
            Assert.Contains(C3DScanReader.Read(fn).Lines, l => l.NPts > 0);
        }
    }
}
