using System.Configuration;
using System.IO;
using melvania.lib.HWEnv;
using Xunit;

public class HWEnvTests
{
    [Fact]
    public void HWDebuggingReadsEmulationSettings()
    {
        var cfg = ConfigurationManager.AppSettings;
        Assert.Equal(cfg["HWDebugging.EmulationMode"] == "true", HWDebugging.EmulationMode);
        Assert.Equal(int.Parse(cfg["HWDebugging.EmulationScannerID"]), HWDebugging.EmulationScannerID);
        string fn = cfg["HWDebugging.EmulationC3DFile"];
        Assert.Equal(fn, HWDebugging.EmulationC3DFile);
        if (File.Exists(fn))
            return;
        Assert.False(HWDebugging.UseFileForStreaming());
        File.WriteAllText(fn, "");
        try { Assert.True(HWDebugging.UseFileForStreaming()); }
        finally { File.Delete(fn); }
    }

    [Fact]
    public void ErrorLinesGoToErrorLogFile()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Log", "Error.elog");
        HWEnv.SetErrorLogPath(path);
        HWEnv.WriteErrorLine("failed {0}", 7);
        HWEnv.WriteErrorLine("text {as is}");
        string s = File.ReadAllText(path);
        Assert.Contains("failed 7", s);
        Assert.Contains("text {as is}", s);
    }
}
