using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Threading;
using melvania.processing.mflib.readc3d;
using SurphSLAMService;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ServerTests
{
    static readonly object Started = StartServer();

    static object StartServer()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "018_norlania/src/SurphSLAMService/emulation.rpr")))
            dir = dir.Parent;
        SurphSLAMServerHelper.RPRPath = Path.Combine(dir.FullName, "018_norlania/src/SurphSLAMService/emulation.rpr");
        SurphSLAMServerHelper.WorkFolder = Path.Combine(Path.GetTempPath(), "m2-server-test");
        return SurphSLAMServerHelper.RunMain(null);
    }

    static BinaryReader Ask(TcpClient c, string line)
    {
        var s = c.GetStream();
        var b = Encoding.UTF8.GetBytes(line + "\n");
        s.Write(b, 0, b.Length);
        return new BinaryReader(s);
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
            r = Ask(c, "2 getstate");
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(2u, r.ReadUInt32() & 2u);
        }
    }

    [Fact]
    public void SetThenGetUsesTheParserNames()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            Assert.Equal(0u, Ask(c, "1 set decimation 4").ReadUInt32());
            var r = Ask(c, "2 get decimation");
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(4u, r.ReadUInt32());
            r = Ask(c, "3 get emulation");
            Assert.Equal(0u, r.ReadUInt32());
            Assert.True(r.ReadBoolean());
            Assert.Equal(1u, Ask(c, "4 get scanareas").ReadUInt32());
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
        for (int n = 0; n < 10000; n++)
        {
            int len = d.ReadInt32();
            var f = d.ReadBytes(len);
            if (BitConverter.ToInt32(f, 4) == -1)
                return false;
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
            using (var dc = new TcpClient("127.0.0.1", 4322))
            {
                dc.ReceiveTimeout = 20000;
                var d = new BinaryReader(dc.GetStream());
                Assert.Equal(0u, r.ReadUInt32());
                r = Ask(c, "2 getstate");
                Assert.Equal(0u, r.ReadUInt32());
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
    public void ScanWritesC3DFileUntilStop()
    {
        Assert.NotNull(Started);
        using (var c = new TcpClient("127.0.0.1", 4321))
        {
            WaitIdle(c);
            var r = Ask(c, "1 get scanfolder");
            Assert.Equal(0u, r.ReadUInt32());
            string dir = r.ReadString();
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
