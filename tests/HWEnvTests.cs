/*
 * Checks that HWDebugging reads the emulation keys from the test executable's configuration, and
 * that HWEnv error lines reach the file set as the error log path, whether formatted or written
 * raw.
 */
using System.IO;
using melvania.lib.HWEnv;
using Xunit;

public class HWEnvTests
{
    [Fact]
    public void HWDebuggingReadsEmulationSettings()
    {
        // the test exe's settings, tests/App.config
        Assert.True(HWDebugging.EmulationMode);
        Assert.Equal(11, HWDebugging.EmulationScannerID);
        Assert.Equal("emulation-test.c3d", HWDebugging.EmulationC3DFile);
    }

    [Fact]
    public void ErrorLinesGoToErrorLogFile()
    {
        // The file sits in a new random folder under temp, so reading it back shows that the Log
        // folder was made on the first write.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Log", "Error.elog");
        HWEnv.SetErrorLogPath(path);
        HWEnv.WriteErrorLine("failed {0}", 7);
        // With no arguments the braces stay as written and are not read as a format pattern.
        HWEnv.WriteErrorLine("text {as is}");
        string s = File.ReadAllText(path);
        Assert.Contains("failed 7", s);
        Assert.Contains("text {as is}", s);
    }
}
