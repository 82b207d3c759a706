/*
 * Covers several contracts against a throwaway company directory. These are a dated log that
 * forwards to a second log, the per-id RPR registry with its default slot, and preferences that
 * drop an unknown configuration. They also include amplitude buffer compression and ScanRect
 * mapping between pixels, units and degrees.
 */
using System;
using System.IO;
using System.IO.Compression;
using norlania.lib.math.geom;
using norlania.lib.math.io;
using norlania.surphpc.ispc;
using norlania.surphpc.media;
using norlania.surphpc.registry;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ContractsTests
{
    internal class TestEnv : EnvironmentDescriptionSurphaserBase
    {
        /// <summary>
        /// Each TestEnv gets its own GUID folder, so tests never see each other's logs, RPR files
        /// or preferences.
        /// </summary>
        public string Dir = Path.Combine(Path.GetTempPath(), "contracts-" + Guid.NewGuid().ToString("N"));
        public override string AppName => "Test";
        public override string CompanyDirectory => Dir;
    }

    [Fact]
    public void LogWritesDatedFileUnderLogAndForwards()
    {
        var env = new TestEnv();
        var media = new FixedMedia(env);
        media.SetApplicationFolder(env.Dir);
        var x = new m_Log { LogName = ".xlog", DateTemplate = "yyyy_MM_dd", media = media };
        // Every write to inf is also passed on to x through ForwardStream.
        var inf = new m_Log { LogName = ".log", DateTemplate = "yyyy_MM_dd", media = media, ForwardStream = x };
        var w = TextWriter.Synchronized(new PrefixedWriter(new StreamWriter(inf)));
        w.WriteLine("hello");
        // The log lands in a Log folder under the application folder, named by today's date in
        // DateTemplate.
        string name = Path.Combine(env.Dir, "Log", DateTime.Now.ToString("yyyy_MM_dd") + ".log");
        Assert.Equal(name, inf.GetLogName());
        long pos;
        // The writer adds a prefix before " hello", so only the end of the line is fixed.
        Assert.EndsWith(" hello" + Environment.NewLine, inf.GetLogData(0, out pos));
        Assert.Equal(inf.GetLogData(0, out pos), x.GetLogData(0, out pos));
        // The position returned by the first read is the end of the data, so reading from it gives
        // an empty string.
        Assert.Equal("", inf.GetLogData(pos, out pos));
    }

    [Fact]
    public void RprRegistryStoresPerIdWithDefaultSlot()
    {
        var env = new TestEnv();
        ParamsHelper.SEnvironment = env;
        var reg = new SPCRprProviderRegistry();
        string shortName;
        // An id with no stored RPR gives null and an empty short name.
        Assert.Null(reg.GetRPR("7", out shortName));
        Assert.Equal("", shortName);
        Directory.CreateDirectory(env.Dir);
        string src = Path.Combine(env.Dir, "s7.rpr");
        File.WriteAllText(src, "<rpr/>");
        Assert.True(reg.SetRPR("7", src));
        Assert.Equal("<rpr/>", File.ReadAllText(reg.GetRPR("7", out shortName)));
        // The short name is the file name of the source passed to SetRPR.
        Assert.Equal("s7.rpr", shortName);
        Assert.Null(reg.GetRPR("8", out shortName));
        // A null id stores into the default slot, which then answers for ids with nothing of their
        // own, such as "8".
        Assert.True(reg.SetRPR(null, src));
        Assert.NotNull(reg.GetRPR("8", out shortName));
    }

    [Fact]
    public void PreferencesDropUnknownConfiguration()
    {
        ParamsHelper.SEnvironment = new TestEnv();
        var p = SurphaserParams.CreateDefaultParams();
        p.ScanParams.ConfigurationName = "Fine";
        Assert.True(ParamsHelper.SavePreferences(null, Serialize(p)));
        byte[] xml;
        var wrapper = PreferencesWrapper.CreatePreferenceWrapper(null, out xml);
        Assert.Equal("Fine", wrapper.ParamsFromPreferences(new ScannerConstants { ScannerConfigs = new[] { "Fine" } }).ScanParams.ConfigurationName);
        // A configuration name survives only if the scanner's ScannerConfigs lists it; otherwise
        // it becomes empty.
        Assert.Equal("", wrapper.ParamsFromPreferences(new ScannerConstants { ScannerConfigs = new[] { "Fast" } }).ScanParams.ConfigurationName);
    }

    static byte[] Serialize(SurphaserParams p)
    {
        var ms = new MemoryStream();
        new System.Runtime.Serialization.DataContractSerializer(typeof(SurphaserParams)).WriteObject(ms, p);
        return ms.ToArray();
    }

    [Fact]
    public void CompressAmpBufDeflatesLittleEndianSamples()
    {
        byte[] c = CompressAmpBuf.Compress(new short[] { 1, -2, 300 });
        var outp = new MemoryStream();
        new DeflateStream(new MemoryStream(c), CompressionMode.Decompress).CopyTo(outp);
        // Each sample becomes two little-endian bytes: 1 gives 01 00, -2 gives FE FF, and 300
        // (0x012C) gives 2C 01.
        Assert.Equal(new byte[] { 1, 0, 0xFE, 0xFF, 0x2C, 1 }, outp.ToArray());
        Assert.Null(CompressAmpBuf.Compress(null));
    }

    [Fact]
    public void ScanRectMapsBothHalvesAndBack()
    {
        ScanRect r = ScanRect.LoadFromString("208,50,100,100,108,720,720,0,0,1000,-1");
        Assert.Equal("208,50,100,100,108,720,720,0,0,1000,-1", r.ScanRectData.SaveToString());
        // A string with a non-numeric field gives null instead of a rect.
        Assert.Null(ScanRect.LoadFromString("1,2,x"));
        foreach (int px in new[] { 10, 150 })
        {
            int u, v;
            double x, y;
            // The out arguments come in the order v, then u.
            ScanRect.GetUVUnit(r.ScanRectData, px, 20, out v, out u);
            Assert.True(ScanRect.GetXYFUnit(r.ScanRectData, u, v, out x, out y));
            Assert.Equal(px, x, 3);
            double du = 0, dv = 0;
            int ix = 0, iy = 0;
            ScanRect.GetUVDeg(r.ScanRectData, px, 20, ref du, ref dv);
            Assert.True(ScanRect.GetXYDeg(r.ScanRectData, du, dv, ref ix, ref iy));
            // The degree path returns whole pixels and must land exactly on the start pixel.
            Assert.Equal(new[] { px, 20 }, new[] { ix, iy });
        }
        int gx = 0, gy = 0;
        // Azimuths 90 and 310.125 do not map back to a pixel of this rect, so GetXYDeg returns
        // false.
        Assert.False(ScanRect.GetXYDeg(r.ScanRectData, 90, 10, ref gx, ref gy));
        Assert.False(ScanRect.GetXYDeg(r.ScanRectData, 310.125, 10, ref gx, ref gy));
    }
}
