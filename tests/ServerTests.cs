using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SurphSLAMService;
using Xunit;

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
}
