/*
 * Checks the video code in two ways. The YUV conversion is called in-process. The camera tests
 * hand script lines to Run, which executes them in a separate csharp process and returns its
 * standard output for the assertions to search. Run gives each script its own mount namespace with
 * a fresh tmpfs on /sys, optionally prefilled by CameraTree, and puts the StubDir folder ahead of
 * PATH. Scripts print their results with Console.WriteLine, so an expected string often joins
 * several values on one line.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using melvania.sc.video;
using Xunit;

public class VideoTests
{
    // One camera in a private /sys: video0 under a USB port, with its input id (product, vendor); its class entry comes
    // with the power of BG10 port 40.
    const string CameraTree = "d=/sys/devices/usb1/1-1/1-1:1.0/video4linux/video0"
        + " && mkdir -p $d/device/input/input0/id /sys/class/video4linux && echo 1313 > $d/device/input/input0/id/product"
        + " && echo 1bcf > $d/device/input/input0/id/vendor && ";

    // The job runs in a process of its own under Mono's csharp shell, since the code reads its entry assembly, with an
    // empty /sys (or the camera's) in a private mount namespace (needs root, as CI has), and stubs/v4l2-ctl on PATH.
    internal static string Run(bool camera, params string[] code)
    {
        // mount --make-rprivate keeps the tmpfs on /sys from reaching the host, and CameraTree
        // ends with && so csharp is only started once the tree is built.
        var psi = new ProcessStartInfo("unshare", "-m sh -c \"mount --make-rprivate / && mount -t tmpfs none /sys && " + (camera ? CameraTree : "")
            + "exec csharp -r:SurphSLAMService.exe -r:SurphSLAMService.Tests.dll -r:System.Drawing -r:System.Xml.Linq\"")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["PATH"] = StubDir() + ":" + psi.EnvironmentVariables["PATH"];
        using (var p = Process.Start(psi))
        {
            // A using directive is sent first so the script lines can name the video types without
            // their namespace.
            p.StandardInput.WriteLine("using melvania.sc.video;\n" + string.Join("\n", code));
            // Closing stdin ends the input, which lets csharp finish the script and exit.
            p.StandardInput.Close();
            // Reading all output before waiting keeps the child from blocking on a full stdout
            // pipe; the wait then allows up to 120000 ms, two minutes.
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000));
            return o;
        }
    }

    [Fact]
    public void YuvToRgbTakesPlanesAtBytesPerLine()
    {
        // 4x2 pixels, 6 bytes a line: Y plane, then U and V lines of 3 bytes; left block red, right block gray.
        byte[] d = { 81, 81, 126, 126, 0, 0, 81, 81, 126, 126, 0, 0, 90, 128, 0, 240, 128, 0 };
        // Bytes per line is 6, not the width 4, so row 1 must start at byte 6; read from byte 4 it
        // would take the two zero pad bytes. U and V lines are half that, 3 bytes, one value per
        // 2x2 block, so pixel (1,1) uses Y 81, U 90, V 240 and pixel (2,0) uses Y 126, U 128, V
        // 128.
        Bitmap bmp = YuvImage.ToRgbBitmap(d, 4, 2, 6);
        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bmp.GetPixel(1, 1).ToArgb());
        Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), bmp.GetPixel(2, 0).ToArgb());
    }

    [Fact]
    public void WithoutCameraListIsEmptyAndOpenFails()
    {
        string o = Run(false, "var d = new LinuxVideoDevice(); int a, b, v;",
            "Console.WriteLine(UsbCamera.Monikers(\"\").Count + \" \" + d.Initialize(\"usb1/1-1/1-1:1.0/video4linux\", 0) + \" \" + d.GetExposure(out a, out b, out v) + v);");
        // GetExposure's result and v are printed with no space between, so FixedExposure512 is the
        // mode followed by 512.
        Assert.Contains("0 False FixedExposure512", o);
    }

    [Fact]
    public void CameraShotSavesStandInFrameAndExposureIsSet()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".jpg");
        // InitSwitch and CameraOn(0) come before the listing; the shot gets a deadline a minute
        // ahead, then exposure is set to 300 in manual mode and read back, then set to auto.
        string o = Run(true, "UsbCamera.InitSwitch(); UsbCamera.CameraOn(0); var cam = new LinuxVideoDevice(); int a, b, v;",
            "Console.WriteLine(string.Join(\",\", UsbCamera.Monikers(\"\")) + cam.Initialize(\"usb1/1-1/1-1:1.0/video4linux\", 0));",
            "Console.WriteLine(cam.PID + \" \" + cam.MakeShot(\"" + file + "\", System.Drawing.Imaging.ImageFormat.Jpeg, DateTime.Now.AddMinutes(1)));",
            "cam.SetExposure(300, melvania.lib.Interfaces.CameraMode.Manual); Console.WriteLine(cam.GetExposure(out a, out b, out v) + \" \" + v);",
            "cam.SetExposure(300, melvania.lib.Interfaces.CameraMode.Auto); Console.WriteLine(cam.GetExposure(out a, out b, out v));");
        // 1313 is the product id written by CameraTree, read back through cam.PID.
        Assert.Contains("usb1/1-1/1-1:1.0/video4linuxTrue\n1313 True", o);
        // (?s) lets .* cross the lines between the manual and the auto reading.
        Assert.Matches(@"\nManual 300\n(?s).*\nAuto\n", o);
        using (var bmp = new Bitmap(file))
        {
            // The saved image must be 2592x1944 with red, lime, blue and white quadrants; each
            // sample sits well inside its quadrant, and AssertNear absorbs JPEG loss.
            Assert.Equal(new Size(2592, 1944), bmp.Size);
            AssertNear(Color.Red, bmp.GetPixel(600, 500));
            AssertNear(Color.Lime, bmp.GetPixel(2000, 500));
            AssertNear(Color.Blue, bmp.GetPixel(600, 1500));
            AssertNear(Color.White, bmp.GetPixel(2000, 1500));
        }
        File.Delete(file);
    }

    [Fact]
    public void CommandOutputLongerThanPipeIsRead()
    {
        // seq 30000 prints 168894 bytes: 9 numbers of 2 bytes with newline, 90 of 3, 900 of 4,
        // 9000 of 5 and 20001 of 6. That is more than a 64 KiB pipe holds, so output must be
        // drained while the command runs, and the task turns a hang into "hung" after 20 s.
        string o = Run(false, "var t = System.Threading.Tasks.Task.Run(() => { string s = \"\"; int r = linux.LinuxCmdHelper.StartCommand(\"seq\", \"30000\", ref s); return r + \" \" + s.Length; });",
            "Console.WriteLine(t.Wait(20000) ? t.Result : \"hung\");");
        Assert.Contains("0 168894", o);
    }

    [Fact]
    public void FailedShotClosesDevice()
    {
        // NFrame = 0 makes MakeShot fail. Descriptors in /proc/self/fd are counted after a first
        // failed shot so one-time opens are excluded, and a second failure must leave the count
        // unchanged.
        string o = Run(true, "UsbCamera.InitSwitch(); UsbCamera.CameraOn(0); var cam = new LinuxVideoDevice(); cam.Initialize(\"usb1/1-1/1-1:1.0/video4linux\", 0); cam.NFrame = 0;",
            "cam.MakeShot(\"/tmp/none.jpg\", System.Drawing.Imaging.ImageFormat.Jpeg, DateTime.Now); int n = System.IO.Directory.GetFiles(\"/proc/self/fd\").Length;",
            "Console.WriteLine(cam.MakeShot(\"/tmp/none.jpg\", System.Drawing.Imaging.ImageFormat.Jpeg, DateTime.Now) + \" fds \" + (System.IO.Directory.GetFiles(\"/proc/self/fd\").Length - n));");
        Assert.Contains("False fds 0", o);
    }

    [Fact]
    public void ClosedHandleIsNotClosedAgainOnDispose()
    {
        // Once h1 is closed, the second open can get the same descriptor number, since POSIX hands
        // out the lowest free one. Disposing h1 must then leave h2 usable, so VIDIOC_QUERYCAP on
        // h2 returns 0. Flag 2 is O_RDWR on Linux, and 104 bytes is the size of struct
        // v4l2_capability.
        string o = Run(false, "var h1 = LinuxVideoDevice.v4l2_open(\"/dev/video0\", 2, 0); h1.CloseHandle(); var h2 = LinuxVideoDevice.v4l2_open(\"/dev/video0\", 2, 0); h1.Dispose();",
            "Console.WriteLine(\"cap \" + LinuxVideoDevice.v4l2_ioctl(h2, LinuxVideoDevice.VIDIOC_QUERYCAP, System.Runtime.InteropServices.Marshal.AllocHGlobal(104)));");
        Assert.Contains("cap 0", o);
    }

    [Fact]
    public void CameraListSkipsVideoEntryOutsideUsb()
    {
        // A video1 entry under a platform device, linked into /sys/class/video4linux, is added
        // after CameraOn; the list must still hold only the USB camera.
        string o = Run(true, "UsbCamera.InitSwitch(); UsbCamera.CameraOn(0);",
            "System.Diagnostics.Process.Start(\"sh\", \"-c 'mkdir -p /sys/devices/platform/vivid.0/video4linux/video1 && ln -s ../../devices/platform/vivid.0/video4linux/video1 /sys/class/video4linux'\").WaitForExit();",
            "Console.WriteLine(\"[\" + string.Join(\",\", UsbCamera.Monikers(\"\")) + \"]\");");
        Assert.Contains("[usb1/1-1/1-1:1.0/video4linux]", o);
    }

    static string StubDir([CallerFilePath] string src = "")
    {
        // CallerFilePath gives this source file's build-time path, so two GetDirectoryName calls
        // reach the folder above tests, e.g. /src/p/tests/VideoTests.cs gives
        // /src/p/stubs/v4l2-ctl.
        return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(src)), "stubs", "v4l2-ctl");
    }

    static void AssertNear(Color want, Color got)
    {
        // The channel differences must sum to under 24, e.g. (250, 5, 3) against red gives 5 + 5 +
        // 3 = 13 and passes; the failure message shows the color read.
        Assert.True(Math.Abs(want.R - got.R) + Math.Abs(want.G - got.G) + Math.Abs(want.B - got.B) < 24, got.ToString());
    }
}
