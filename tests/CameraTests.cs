using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using melvania.lib.Interfaces;
using melvania.sc.HWCameras;
using Xunit;

// Pan axis that reaches every relative move at once, but fails move number failMove (none when 0); other members give
// their type's default.
public class PanSim : RealProxy
{
    double m_pos;
    int m_moves, m_failMove;

    public PanSim(int failMove = 0) : base(typeof(IAzimuthAxis)) { m_failMove = failMove; }

    public static IAzimuthAxis Create(int failMove = 0) { return (IAzimuthAxis)new PanSim(failMove).GetTransparentProxy(); }

    public override IMessage Invoke(IMessage msg)
    {
        var call = (IMethodCallMessage)msg;
        Type t = ((MethodInfo)call.MethodBase).ReturnType;
        object r = t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
        if (call.MethodName == "GetPosition") r = m_pos;
        if (call.MethodName == "MoveRelative" && ++m_moves == m_failMove) return new ReturnMessage(new InvalidOperationException("pan"), call);
        if (call.MethodName == "MoveRelative") m_pos += (double)call.Args[0];
        return new ReturnMessage(r, null, 0, call.LogicalCallContext, call);
    }
}

public class CameraTests
{
    // With no camera in /sys (VideoTests.Run) both cameras are absent: the set falls back to its emulation mode and
    // reports no hardware and the status absent.
    [Fact]
    public void WithoutCamerasSetInitsInEmulationAndReportsAbsent()
    {
        string o = VideoTests.Run(false, "using melvania.sc.HWCameras; using melvania.lib.Interfaces;",
            "var set = new FBDMMCameraSet(new melvania.lib.RelPRV.PrvDescription(System.Xml.Linq.XElement.Parse(\"<FB><Camera Type='DMM 133' HAngle='60.0'/><Camera Type='DMM 133' HAngle='40.0'/></FB>\")).Cameras);",
            "var h = new FBCameraHelper(set, PanSim.Create()); bool c = h.CheckHardwarePresence(); h.InitializeHardware();",
            "Console.WriteLine(c + \" \" + set.InitInEmulationMode + set.NumCameras + h.DefaultHAngle + h.CameraStatus + set.CameraAvailable);");
        Assert.Contains("Found 0 cameras\nFalse True040AbsentFalse", o);
    }

    // A set made by CreateAndCheck has no camera data; the helper still takes its parameters.
    [Fact]
    public void SetFromCreateAndCheckTakesScanParams()
    {
        string o = VideoTests.Run(false, "using melvania.sc.HWCameras; using melvania.lib.Interfaces;",
            "var h = new FBCameraHelper((FBCameraBase)FBDMMCameraSet.CreateAndCheck(true), PanSim.Create());",
            "h.SetCameraScanParams(new CameraParams()); Console.WriteLine(\"Dir \" + h.DirAngle);");
        Assert.Contains("Dir 0", o);
    }

    // A single-camera shot into a missing folder fails, also after an earlier shot succeeded.
    [Fact]
    public void SingleCameraShotReportsItsOwnFailure()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        System.IO.Directory.CreateDirectory(dir);
        string o = VideoTests.Run(true, "using melvania.sc.HWCameras; using melvania.lib.Interfaces;",
            "var set = new FBDMMCameraSet(new[] { new USBCameraData { Type = \"DMM 133\", HAngle = 50 } });",
            "set.InitHw(true); set.SetParameters(new CameraParams()); set.PrepareCameraForScan(\"" + dir + "\");",
            "Console.WriteLine(\"Shots \" + set.MakeShot(0, \"" + dir + "/a.jpg\") + set.MakeShot(0, \"" + dir + "/none/b.jpg\"));");
        System.IO.Directory.Delete(dir, true);
        Assert.Contains("Shots TrueFalse", o);
    }

    // The pan fails on its way to the target after the shots: the series reports the failure and hands back no files.
    [Fact]
    public void SeriesFailingAtItsEndReportsFailure()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        System.IO.Directory.CreateDirectory(dir);
        var h = new FBCameraHelper(new FBOlympusCamera("O"), PanSim.Create(2)) { HAngle = 50 };
        string acts = "";
        h.SetCallBack(a => acts += a);
        h.NewScan(dir);
        System.Collections.Generic.List<string> files;
        h.MakeSeries(0, 0, new[] { new double[] { 10, 60, 10, 110 } }, out files);
        System.IO.Directory.Delete(dir, true);
        Assert.Equal("02341", acts);
        Assert.Null(files);
    }

    // The series runs in a process of its own (the camera list needs the entry assembly) with the stand-in camera in a
    // private /sys (VideoTests.Run); a second series into a missing folder fails at its first shot.
    [Fact]
    public void PhotoSeriesSavesShotsAndFailedShotEndsSeries()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        System.IO.Directory.CreateDirectory(dir);
        string o = VideoTests.Run(true,
            "using melvania.sc.HWCameras; using melvania.lib.Interfaces; using System.Collections.Generic;",
            "var set = new FBDMMCameraSet(new[] { new USBCameraData { Type = \"DMM 133\", HAngle = 50 } });",
            "var h = new FBCameraHelper(set, PanSim.Create()); Console.WriteLine(h.CheckHardwarePresence()); h.InitializeHardware(); h.SetCameraScanParams(new CameraParams());",
            "h.SetCallBack(a => Console.Write(a)); List<string> files; var areas = new[] { new double[] { 10, 60, 10, 110 }, new double[] { 200, 250, 10, 110 } };",
            "h.NewScan(\"" + dir + "\"); Console.WriteLine(\"|\" + string.Join(\"|\", h.MakeSeries(0, 0, areas, out files)));",
            "h.NewScan(\"" + dir + "/none\"); Console.WriteLine(\"|\" + (h.MakeSeries(0, 0, areas, out files) == null) + files.Count);");
        Assert.Matches(@"Found 1 cameras\nTrue\n0232331\|\d+:-135\.000:imgCamDMM-1313\{0\}_001\.jpg:DMM-1313\{0\}:\|\d+:35\.000:imgCamDMM-1313\{0\}_002\.jpg:DMM-1313\{0\}:\n", o);
        Assert.Matches(@"(?s)\n02.*41\|True0", o);
        Assert.Equal(2, System.IO.Directory.GetFiles(dir, "*.jpg").Length);
        System.IO.Directory.Delete(dir, true);
    }
}
