using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using melvania.lib.Streaming;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using melvania.sc.SurphBridge;
using melvania.sc.ScanStreaming;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ScanTests
{
    static string ReplayFile()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "018_norlania/src/SurphSLAMService/emulation.c3d")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "018_norlania/src/SurphSLAMService/emulation.c3d");
    }

    class Updater : IUpdater
    {
        public void SetProgressHandler(IProgressUpdateFilter f) { }
    }

    class ListRecFile : IRecFile
    {
        public readonly List<int[]> Records = new List<int[]>();
        public string FileName => null;
        public void AddComment(string c) { }
        public void AddComment(string n, byte[] c) { }
        public void Close() { }

        public void AddRaw(IntPtr data, int bytes)
        {
            var w = new int[bytes / 4];
            Marshal.Copy(data, w, 0, w.Length);
            lock (Records)
                Records.Add(w);
        }
    }

    [Fact]
    public void ReplaySourceDeliversFileRecordsIntoChainUntilStop()
    {
        var src = new FileReplayStreamHelper(ReplayFile());
        var rf = new ListRecFile();
        var pars = new ScanRecordParams
        {
            rFile = rf,
            rType = RecTypes.WorkPrecomputed(0),
            SlowProcess = new C7ProcBuffersV2(1),
            areas = new[] { new double[] { -2520, 2520, 45, 315 } },
            ScanTermination = ScanTerminationOptions.HitCount,
            _encData = new EncoderData { EncPan = 1000, EncMirror = 2000 }
        };
        var seg = new FastScanChainSegment(src, pars, new Updater());
        seg.BuildChainComponents();
        seg.Connect();
        seg.Start();
        int starts = 0, stops = 0;
        CommunicationModuleHelper.OnIsoStartCall = () => starts++;
        CommunicationModuleHelper.OnIsoStopCall = () => stops++;
        src.Start();
        // 2.2 s: the 2 s file (40 turns) is replayed once and then continues from its start.
        Assert.False(seg.WaitForEndOfStream(2200));
        src.Stop();
        Assert.True(seg.WaitForEndOfStream(3000));
        seg.Stop();
        CommunicationModuleHelper.OnIsoStartCall = CommunicationModuleHelper.OnIsoStopCall = null;

        Assert.Equal(1, starts);
        Assert.Equal(1, stops);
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
        Assert.False(om.SetConfigurationX("NoSuchConfig"));
        Assert.True(om.SetConfigurationX(null));
        Assert.Equal("StandardConfig_1pass_HQ", om.GetCurrentCfgName());
        var d = om.GetConfigParams("NoSuchConfig");
        Assert.Equal(0.208, d.PointsRate);
        Assert.Equal(1, d.NPass);
        Assert.NotNull(om.GetEncoderData());
    }
}
