/*
 * Drives one SPCModelHost, set up on the emulated scanner and its replay files, through scans,
 * motion, pixel conversions, preferences, file transfer, camera shots and RPR swaps. Every test
 * body goes through In, which makes one shared AppDomain on first use and runs the body inside it.
 * There, Host builds the host once and later tests reuse it, so params, the registered RPR and
 * photos left by one test are seen by the next. Until and Idle poll the host's state flags, and
 * Log fetches the host's log text through GetStateDetails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using norlania.lib.math.scan;
using norlania.surphpc.ispc;
using norlania.surphpc.media;
using norlania.surphpc.model;
using norlania.surphpc.registry;
using Xunit;

// A plain SPCModelHost set up as SurphSLAMServerHelper sets up its model. Its static state (notifier, RPR, modules)
// lives in an AppDomain of its own, with a config naming the emulated scanner and the replay file; each test runs there.
public class ModelHostTests
{
    /// <summary>
    /// In the child domain the folder comes from the "work" data that CreateDomain sets, so both
    /// domains share one folder. In the test domain there is no such data, and a fresh temp name is
    /// made.
    /// </summary>
    static readonly string Work = (string)AppDomain.CurrentDomain.GetData("work") ?? Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
    static AppDomain domain;
    /// <summary>
    /// Static fields are separate per AppDomain, so this host is only ever filled inside the child
    /// domain, where Host runs.
    /// </summary>
    static SPCModelHost host;

    static void In(CrossAppDomainDelegate _test)
    {
        // Locking on Work keeps two callers from each creating a domain, so all tests share the
        // first one.
        lock (Work)
            domain = domain ?? CreateDomain();
        // Runs the body inside the child domain, whose configuration file is the one written by
        // CreateDomain.
        domain.DoCallBack(_test);
    }

    static AppDomain CreateDomain()
    {
        Directory.CreateDirectory(Work);
        string cfg = Path.Combine(Work, "host.config");
        // Turns emulation on with scanner ID 1 and names the repository's emulation.c3d as the
        // replay file. The child domain reads these as its application settings.
        File.WriteAllText(cfg, "<configuration><appSettings><add key='HWDebugging.EmulationMode' value='true'/>"
            + "<add key='HWDebugging.EmulationScannerID' value='1'/><add key='HWDebugging.EmulationC3DFile' value='"
            + RprTests.Repo("src/SurphSLAMService/emulation.c3d") + "'/></appSettings></configuration>");
        // The child uses the same base directory so the test assemblies load there, and only the
        // configuration file differs.
        var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = cfg };
        var d = AppDomain.CreateDomain("ModelHost", null, setup);
        // Hands the folder path to the child, so its Work resolves to the same path.
        d.SetData("work", Work);
        return d;
    }

    static SPCModelHost Host
    {
        get
        {
            if (host != null)
                return host;
            var env = new ContractsTests.TestEnv { Dir = Work };
            // ParamsHelper's environment is static and is set before the host is made, so the
            // host's settings files live under Work.
            ParamsHelper.SEnvironment = env;
            var media = new FixedMedia(env);
            media.SetApplicationFolder(Work);
            var lx = new m_Log { LogName = ".xlog", media = media };
            // The .log wrapper forwards to the .xlog wrapper, and both write through the fixed
            // media rooted at Work.
            var li = new m_Log { LogName = ".log", media = media, ForwardStream = lx };
            // Each log writer is wrapped in a prefixing writer and made synchronized, because the
            // host writes to it from its own operations.
            var logX = TextWriter.Synchronized(new PrefixedWriter(new StreamWriter(lx)));
            var logInf = TextWriter.Synchronized(new PrefixedWriter(new StreamWriter(li)));
            var rpr = new SPCRprProviderRegistry { logX = logX };
            // The RPR registered for scanner "1" matches EmulationScannerID in the child's config.
            rpr.SetRPR("1", RprTests.Repo("src/SurphSLAMService/emulation.rpr"));
            var h = new SPCModelHost { logX = logX, logInf = logInf, logInfWrapper = li, logXWrapper = lx, media = media, rprProvider = rpr };
            media.SetC3DPath(Path.Combine(Work, "Scan"));
            // Initialisation finishes in the background, so the Initialized flag is polled for up
            // to 30 s before the host is cached.
            h.InitializeModel(logX, logInf, true);
            Assert.True(Until(() => h.GetState().HasFlag(SPCState.Initialized), 30));
            return host = h;
        }
    }

    static bool Until(Func<bool> f, int seconds)
    {
        // Polls every 50 ms for up to seconds*20 tries (30 s gives 600), then evaluates f once
        // more so the result reflects the final state.
        for (int i = 0; i < seconds * 20 && !f(); i++)
            Thread.Sleep(50);
        return f();
    }

    static bool Idle()
    {
        // The 200 ms pause gives a just-started scan time to raise ScanActive, so the wait for it
        // to clear does not end before the scan begins.
        Thread.Sleep(200);
        return Until(() => !host.GetState().HasFlag(SPCState.ScanActive), 60);
    }

    static string Log()
    {
        long pos, t1, t2, t3, t4;
        string log, id, session;
        int progress;
        melvania.lib.Interfaces.BatteryInfo bi;
        // Of all the details, only the log text is returned.
        host.GetStateDetails(0, out pos, out log, out progress, out t1, out t2, out t3, out t4, out id, null, out session, out bi);
        return log;
    }

    [Fact]
    public void RegionScanFromPresetWritesC3dAndPreviewGivesImageAndConverter()
    {
        In(() =>
        {
            var h = Host;
            var p = h.GetParams();
            // Density 3 and one region, pan 0..10 with mirror 30..150, give a small emulated scan.
            p.ScanParams.HDens = p.ScanParams.VDens = 3;
            p.ScanParams.ScanRegions = new double[] { 0, 10, 30, 150 };
            long ts;
            h.SetParams(p, "test", out ts);
            h.SetTiltMode(1);
            Assert.True(h.ScanFromPreset());
            // A second ScanFromPreset is refused while the first scan still runs.
            Assert.False(h.ScanFromPreset());
            Assert.True(Idle());
            // After the scan, tilt mode reads back as 0 although it was set to 1.
            Assert.Equal(0, h.GetTiltMode());
            h.EraseTiltData();
            Assert.Equal(-1, h.GetTiltValue());
            Assert.True(h.GetState().HasFlag(SPCState.ScanComplete));
            Assert.True(new FileInfo(Path.Combine(h.GetScanDirectory(), h.GetParams().ScanFileName)).Length > 1000);

            var pre = h.GetParams().ScanParams.Clone();
            pre.IsPreview = true;
            Assert.True(h.Scan(pre));
            Assert.True(Idle());
            Assert.Equal(100, h.GetProgress());
            int nx, ny, f, b;
            Assert.True(h.GetImageSize(out nx, out ny, out f, out b));
            Assert.Equal(360, nx);
            // The preview context reaches the image scan rect only after the scan, so it is polled
            // for up to 5 s.
            Assert.True(Until(() => h.GetPreviewContext() == h.GetImageScanRect(), 5));
            double[] xpix;
            byte[][] lines;
            h.GetNCompressedRawScanLines(0, 12, out xpix, out lines);
            Assert.Equal(12, lines.Length);
            // At least one of the first 12 lines must hold a non-zero value past its first 90
            // samples.
            Assert.Contains(Enumerable.Range(0, 12), x => h.GetScanLine(x).Skip(90).Any(v => v > 0));
        });
    }

    [Fact]
    public void ParkFindZeroAndPanMoveReachTheirPositions()
    {
        In(() =>
        {
            var h = Host;
            Assert.True(h.ParkingPositionSpecified());
            h.SetPanPosition(30);
            // Pan motion runs in the background, so the target of 30 is polled for up to 10 s.
            Assert.True(Until(() => h.GetPanPosition() == 30, 10));
            h.Park();
            Assert.True(Until(() => !h.GetState().HasFlag(SPCState.Parking), 30));
            // The message is matched as the host writes it, with the double space.
            Assert.Contains("Parking operation  successfull", Log());
            Assert.Equal(0, h.scanner.Position());
            h.FindZeroSync();
            Assert.True(h.scanner.ZeroMarkFound);
            Assert.Contains("Azimuth index mark located", Log());
            // After SetZero, the current pan position reads back as 0.
            h.SetZero();
            Assert.Equal(0, h.GetPanPosition());
        });
    }

    [Fact]
    public void PixelsAndAnglesRoundTripAndBadConverterGivesNull()
    {
        In(() =>
        {
            var h = Host;
            // The returned string is the converter that every conversion below is given.
            string cvt = h.GeneratePreviewPixtureContext(400, 100, 90);
            double[] deg = h.ConvertPixelsToAngles(new[] { 10, 20, 300, 50 }, cvt);
            // The pixel rectangle (10, 20, 300, 50) goes to angles and back unchanged.
            Assert.Equal(new[] { 10, 20, 300, 50 }, h.ConvertAnglesToPixels(deg, cvt));
            Assert.Equal(4, h.ConvertPixelsToRegions(new[] { new SPCRectangle() }, cvt).Length);
            // A malformed converter string or a null converter gives null instead of a result.
            Assert.Null(h.ConvertPixelsToAngles(new[] { 1, 2 }, "1,2"));
            Assert.Null(h.ConvertAnglesToPixels(new[] { 1.0, 2.0 }, null));
        });
    }

    [Fact]
    public void PreferencesSavedAreReadBack()
    {
        In(() =>
        {
            var h = Host;
            var prefs = Encoding.UTF8.GetBytes("<prefs/>");
            h.SavePreferences(prefs, null);
            byte[] back;
            // Read back through the static ParamsHelper, whose environment Host pointed at the
            // work folder.
            Assert.True(ParamsHelper.LoadPrefs(null, out back));
            Assert.Equal(prefs, back);
        });
    }

    [Fact]
    public void TransferWritesFileChecksItsHashAndRefusesNamesOutsideTemp()
    {
        In(() =>
        {
            var h = Host;
            var name = Encoding.ASCII.GetBytes("t.bin");
            var data = new byte[] { 1, 2, 3, 4 };
            // Mode 0 sets the file name and modes 1 and 2 write data: four bytes, then the first
            // two bytes of the same array, giving 1 2 3 4 1 2.
            Assert.True(h.Transfer(name, name.Length, 0));
            Assert.True(h.Transfer(data, 4, 1));
            Assert.True(h.Transfer(data, 2, 2));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 1, 2 }, File.ReadAllBytes(h.TransferedFileName()));
            var hash = System.Security.Cryptography.RIPEMD160.Create().ComputeHash(File.ReadAllBytes(h.TransferedFileName()));
            // Mode 3 checks a RIPEMD-160 hash of the file's contents: the true hash passes and the
            // four data bytes fail.
            Assert.True(h.Transfer(hash, hash.Length, 3));
            Assert.False(h.Transfer(data, 4, 3));
            var bad = Encoding.ASCII.GetBytes("../x.bin");
            // A name that climbs out of the temp folder with ".." is refused.
            Assert.False(h.Transfer(bad, bad.Length, 0));
        });
    }

    [Fact]
    public void ManualShotsAndSeriesOverTwoAreasWriteJpegsInScanFolder()
    {
        In(() =>
        {
            var h = Host;
            Assert.True(h.CameraAvailable());
            Assert.Equal(CameraStatus.OLYMPUS, h.UpdateCamera());
            var p = h.GetParams();
            p.ScanParams.HDens = p.ScanParams.VDens = 3;
            // Two areas, pan 40..50 and 60..70, both with mirror 30..150.
            p.ScanParams.ScanRegions = new double[] { 40, 50, 30, 150, 60, 70, 30, 150 };
            // A forced 10° horizontal step gives one planned shot per 10° area.
            p.CameraOptions = new CameraParams { ForceHorizontalStep = true, HorizontalStep = 10 };
            long ts;
            h.SetParams(p, "test", out ts);
            Assert.True(h.ScanFromPreset());
            Assert.True(Idle());
            h.ManualShot();
            h.ManualShot();
            // Two manual shots straight after each other are counted as one photo.
            Assert.Equal(1, h.GetPhotosNumber());
            h.MakeSeriesOfShots();
            // The end of the series is detected by polling for the CameraPowerOn flag for up to 60
            // s.
            Assert.True(Until(() => h.GetState().HasFlag(SPCState.CameraPowerOn), 60));
            string[] jpgs = Directory.GetFiles(h.GetScanDirectory(), "*.jpg").OrderBy(f => f).ToArray();
            Assert.Equal(2, h.GetPhotosNumber());
            // The folder holds four jpgs while the host counts two photos, and in name order the
            // third file is photo 0.
            Assert.Equal(4, jpgs.Length);
            Assert.Equal(File.ReadAllBytes(jpgs[2]), h.GetPhoto(0));
            // The planned shots sit in the middles of the two 10-degree areas.
            var angles = Regex.Matches(Log(), @"Taking image \d of 2 at angle (\S+)").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "45.00", "65.00" }, angles.OrderBy(a => a));
            // Photo 1 starts with the JPEG start-of-image marker FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, h.GetPhoto(1).Take(2));
            Assert.Equal(CameraStatus.OLYMPUS, h.GetCameraStatus());
        });
    }

    [Fact]
    public void WithoutCameraPhotoSeriesFailsAndClientLinesReachTheLog()
    {
        In(() =>
        {
            var h = Host;
            string rpr = Path.Combine(Work, "nocamera.rpr"), emu = RprTests.Repo("src/SurphSLAMService/emulation.rpr");
            // Removes the FbOlympus builder line from the emulation RPR text.
            string t = Regex.Replace(File.ReadAllText(emu), "  <FB Builder=\"FbOlympus.*\n", "");
            // Rewrites the Checksum attribute with the checksum of the edited text, so the changed
            // file is accepted on registration.
            File.WriteAllText(rpr, Regex.Replace(t, "Checksum=\"\\w+\"", "Checksum=\"" + RelPrvContent.Checksum(t) + "\""));
            // Registering a new RPR re-initialises the host, so the Initialized flag is awaited
            // again.
            Assert.True(h.RegisterRprFile(rpr));
            Assert.True(Until(() => h.GetState().HasFlag(SPCState.Initialized), 30));
            Assert.False(h.CameraAvailable());
            Assert.Equal(CameraStatus.Unavailable, h.UpdateCamera());
            h.MakeSeriesOfShots();
            Assert.True(Until(() => h.GetState().HasFlag(SPCState.CameraHardwareSetupError), 10));
            Assert.Equal(0, h.GetPhotosNumber());
            Assert.Null(h.GetPhoto(0));
            h.WriteToLog("me", "hello-log", LogType.EventLog);
            Assert.Contains("Message From me: hello-log", Log());
            // The original RPR is registered again, so later tests on the shared host have their
            // camera back.
            Assert.True(h.RegisterRprFile(emu));
            Assert.True(Until(() => h.GetState().HasFlag(SPCState.Initialized), 30));
        });
    }
}
