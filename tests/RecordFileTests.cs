/*
 * Writes records through the C3D disk writer and through the TCP record file, then reads them back
 * to check their layout. AddRaw pins an int array and passes its address with a byte count.
 * Records reads a written file back as strings: comments as text, other records as the type plus
 * the payload words. It then deletes the file. The TCP test reads the listening side as
 * length-prefixed frames of int32 words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using melvania.lib.Streaming;
using melvania.sc.SurphBridge;
using Xunit;

public class RecordFileTests
{
    /// <summary>
    /// Type 500 comes first. Next comes the byte length of the words after the first two, here (6 −
    /// 2) × 4 = 16.
    /// </summary>
    static readonly int[] Section = { 500, 16, 204, 2000, 1000, 392 };

    static void AddRaw(IRecFile rf, int[] words)
    {
        // Pinning keeps the array from moving while the native pointer is in use. The length is
        // given in bytes, so Section's 6 words give 24.
        var h = GCHandle.Alloc(words, GCHandleType.Pinned);
        try { rf.AddRaw(h.AddrOfPinnedObject(), words.Length * 4); }
        finally { h.Free(); }
    }

    [Fact]
    public void DiskC3DFileReadsBackHeaderCommentsThenRecords()
    {
        var path = Path.GetTempFileName();
        var w = new ScanWriterN(ScanWriterN.OpenDiskC3DFile(path)) { Params = new ScanHeaderInfo("1.0", 10, 12.5, 0, 185) };
        w.SaveParameters();
        w.AddParam("ZeroPanIndex", "0.000");
        w.NoteThermo("T_BEFORE", new[] { 25.0, 26.04 });
        AddRaw(w.recfile, Section);
        w.Close();
        // A second Close is expected to return without an exception.
        w.Close();

        // Header numbers come back with fixed decimals (10 as 10.00, 0 as 0.000), and thermo
        // values with one (26.04 as 26.0). The raw record loses its length word, leaving 500 as
        // the type and 204,2000,1000,392 as the payload.
        Assert.Equal(new[] { "AppVersion=1.0", "HDens=10.00", "LeftAngle=0.000", "RightAngle=185.000", "VDens=12.50",
            "ZeroPanIndex=0.000", "T_BEFORE=25.0,26.0", "500:204,2000,1000,392" }, Records(path));
    }

    // The records of a .c3d file, which is then deleted: comments as text, other records as type and int32 words.
    static List<string> Records(string path)
    {
        var got = new List<string>();
        int type;
        byte[] payload;
        using (var rd = new C3DRecordReader(path))
        {
            while (rd.Next(out type, out payload))
                got.Add(type == 0 ? Encoding.ASCII.GetString(payload) : type + ":" + string.Join(",", Enumerable.Range(0, payload.Length / 4).Select(i => BitConverter.ToInt32(payload, 4 * i))));
        }
        File.Delete(path);
        return got;
    }

    [Fact]
    public void MobileScanHeaderCarriesItsScanAreas()
    {
        var path = Path.GetTempFileName();
        var w = new ScanWriterN(ScanWriterN.OpenDiskC3DFile(path)) { Params = new SLAMScanHeaderInfo("1.0", 10, 12.5, -2520, 2520) };
        w.SaveParameters();
        w.Close();
        // Only left and right are passed in, yet the written areas also hold a bottom of 45 and a
        // top of 315.
        Assert.Contains("ScanAreas=-2520,2520,45,315", Records(path));
    }

    [Fact]
    public void TcpRecordFileFramesCommentsRecordsAndEndMarker()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            var server = l.AcceptTcpClient();
            var ns = server.GetStream();
            var rf = new RecFileTCP(ns);
            rf.AddComment("A=1");
            AddRaw(rf, Section);
            rf.Close();
            l.Stop();

            var rd = new BinaryReader(client.GetStream());
            Func<int[]> frame = () => { var b = rd.ReadBytes(rd.ReadInt32()); return Enumerable.Range(0, b.Length / 4).Select(i => BitConverter.ToInt32(b, 4 * i)).ToArray(); };
            var c = frame();
            // The comment frame starts with 0,0,0,3. A data frame puts 1,0 before the record
            // words, and the end marker is 2,-1.
            Assert.Equal(new[] { 0, 0, 0, 3 }, c.Take(4));
            Assert.Equal(new[] { 1, 0 }.Concat(Section), frame());
            Assert.Equal(new[] { 2, -1 }, frame());

            var dead = new RecFileTCP(ns);
            ns.Dispose();
            dead.Close(); // a gone peer is logged, not thrown
        }
    }
}
