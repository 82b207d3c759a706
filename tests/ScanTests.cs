/*
 * Runs scans against the emulated scanner: a file replay fed through the fast scan chain,
 * configurations read from the emulation calibration file, and a static scan stopped part way
 * through. StaticStarter loads that calibration, brings up the emulated deflection modules and
 * sets the global operation modes. It returns a starter whose section events are collected into a
 * list. The collection attribute keeps these tests from running in parallel with the server tests
 * that share the global module manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using melvania.lib.HWEnv;
using melvania.lib.Streaming;
using melvania.sc.Deflection;
using melvania.sc.ScanDeflection;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using melvania.sc.SurphBridge;
using melvania.sc.ScanStreaming;
using norlania.lib.math.scan;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ScanTests
{
    static string ReplayFile()
    {
        return RprTests.Repo("src/SurphSLAMService/emulation.c3d");
    }

    [Fact]
    public void ReplaySourceDeliversFileRecordsIntoChainUntilStop()
    {
        // the first 2 s (40 turns) of the replay file, which the replay then starts again
        string fn = Path.GetTempFileName();
        int type;
        byte[] payload;
        using (var rd = new C3DRecordReader(ReplayFile()))
        using (var w = new BinaryWriter(File.Create(fn)))
            for (int i = 0; i < 41 && rd.Next(out type, out payload); i++)
                C3DReaderTests.Rec(w, type, payload);
        var src = new FileReplayStreamHelper(fn);
        var rf = new StreamingTests.ListRecFile();
        var seg = StreamingTests.Chain(src, rf, new[] { new double[] { -2520, 2520, 45, 315 } });
        int starts = 0, stops = 0;
        // The hooks count the IsoStart and IsoStop calls, and each is expected once. They are set
        // back to null afterwards so later tests are not counted.
        CommunicationModuleHelper.OnIsoStartCall = () => starts++;
        CommunicationModuleHelper.OnIsoStopCall = () => stops++;
        src.Start();
        // 2.2 s: the 2 s file is replayed once and then continues from its start.
        Assert.False(seg.WaitForEndOfStream(2200));
        src.Stop();
        // After Stop, the end of stream must arrive within 3 s.
        Assert.True(seg.WaitForEndOfStream(3000));
        seg.Stop();
        CommunicationModuleHelper.OnIsoStartCall = CommunicationModuleHelper.OnIsoStopCall = null;

        Assert.Equal(1, starts);
        Assert.Equal(1, stops);
        // The range allows for the part of the restarted replay that passes before Stop.
        Assert.InRange(rf.Records.Count, 41, 46);
        Assert.All(rf.Records, r => Assert.Equal((int)RecType.T_C5Section, r[0]));
        // the replay continues the azimuth when it starts the file again
        Assert.True(rf.Records[41][20] > rf.Records[39][20]);
    }

    [Fact]
    public void ConfigurationsComeFromTheRprAndUnknownNamesGiveDefaults()
    {
        var rpr = Path.Combine(Path.GetDirectoryName(ReplayFile()), "emulation.rpr");
        Assert.True(ScannerEnv.SetPrvContent(File.ReadAllBytes(rpr)));
        var om = new OperationModeManager();
        om.Initialize();
        Assert.Same(om, OperationModeManager.Instance);
        Assert.Equal(new[] { "StandardConfig_1pass_HQ" }, om.GetAllConfigurationNames());
        // An unknown name is refused, while null is accepted and leaves the default configuration
        // current.
        Assert.False(om.SetConfigurationX("NoSuchConfig"));
        Assert.True(om.SetConfigurationX(null));
        Assert.Equal("StandardConfig_1pass_HQ", om.GetCurrentCfgName());
        var d = om.GetConfigParams("NoSuchConfig");
        // An unknown name gives default parameters rather than null.
        Assert.Equal(0.208, d.PointsRate);
        Assert.Equal(1, d.NPass);
        Assert.NotNull(om.GetEncoderData());
    }

    // A static scan of the areas (left, right, bottom, top) through the emulated modules, written to a .c3d file.
    internal static ScanSphericalStarter StaticStarter(string fn, List<ScanPhaseEvent> events, params double[][] areas)
    {
        Assert.True(ScannerEnv.SetPrvContent(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(ReplayFile()), "emulation.rpr"))));
        var mb = new DeflectionModuleManagerBuilder();
        Assert.True(mb.InstantiateModules(new CBUSMapper(mb.Manager)).InitializeHardware());
        // The operation modes are built on the module manager set up above and stored in the
        // global ScannerEnv.
        ScannerEnv.OpModes = new OperationModeManager(ModuleManager.Instance);
        ScannerEnv.OpModes.Initialize();
        var spd = new SphericalScanData { HDens = 1, VDens = 30, ScanFileName = fn };
        spd.Areas.Init(areas);
        var ss = ScanSphericalStarter.GetScanStarter(spd, ScanWriterN.OpenDiskC3DFile(fn), null);
        ss.ScanSectionCompleted += e => events.Add(e.phaseEvt);
        return ss;
    }

    [Fact]
    public void StopEndsStaticScanWithScanInterrupted()
    {
        string fn = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".c3d");
        var events = new List<ScanPhaseEvent>();
        var ss = StaticStarter(fn, events, new double[] { 0, 185, 45, 180 });
        // done starts as true, so the assertion below shows that Run really returned false.
        bool done = true;
        var t = new Thread(() => done = ss.Run(null));
        t.Start();
        // Three seconds let the scan get under way before StopScan.
        Thread.Sleep(3000);
        ss.StopScan();
        Assert.True(t.Join(10000));
        // The test closes the scan writer itself once the thread has ended.
        ss.ScanWriter.Close();
        Assert.False(done);
        Assert.Contains(ScanPhaseEvent.ScanInterrupted, events);
        Assert.DoesNotContain(ScanPhaseEvent.EndScan, events);
    }
}
