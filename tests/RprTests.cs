/*
 * Loads the emulation calibration file and checks values read from it. It also checks that an
 * edited file is refused and that a minimal file with a matching checksum parses. Repo finds
 * repository files by walking up from the test binaries. The checksum test computes the checksum
 * over the text and writes it back into the text before parsing.
 */
using System;
using System.IO;
using System.Text;
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;
using melvania.sc.SurphBridge;
using Xunit;

public class RprTests
{
    internal static string Repo(string rel)
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up the parent folders until the relative path exists. If no folder has it, dir
        // becomes null past the root and the loop throws.
        while (!File.Exists(Path.Combine(dir.FullName, rel)))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, rel);
    }

    static byte[] EmulationRpr()
    {
        return File.ReadAllBytes(Repo("src/SurphSLAMService/emulation.rpr"));
    }

    [Fact]
    public void EmulationRprLoads()
    {
        Assert.True(ScannerEnv.SetPrvContent(EmulationRpr()));
        RelPrvContent c = ScannerEnv.PrvContent;
        Assert.True(ScannerEnv.ScannerParametersAvailable);
        Assert.Equal(11, c.ScannerID());
        Assert.Equal(DEFLECTIONSYSTEM.Newport, c.ScannerIdentification().DeflectionSystem);
        Assert.Equal("StandardConfig_1pass_HQ", ScannerEnv.DefaultConfigName);
        Assert.Equal(400, c.GetConfiguration(c.Config).GetCbusValue(0, "HVOLTAGE"));
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => c.GetConfiguration(c.Config).GetCbusValue(0, "Q_L"));
        Assert.Equal(1, c.GetConfigParams(c.ConfigurationNames()[0]).NPass);
        Assert.Equal("Module_BY73C", c.ModuleBuilders()[0].Key);
        var pan = (IDspPanParameters)c.DeflectionModuleDescriptions()["Pan"];
        Assert.Equal(2368000, ((IEncoderParameters)pan).EncoderCount);
        Assert.True(pan.ParkingPositionSpecified);
        Assert.Equal(2, c.DeflectionModuleDescriptions().Count);
    }

    [Fact]
    public void ChangedRprIsRefused()
    {
        byte[] b = EmulationRpr();
        // ASCII decoding gives one char per byte, so the string index is also the byte index.
        int i = Encoding.ASCII.GetString(b).IndexOf("MaxSpeed=\"60");
        // "MaxSpeed=\"" is 10 characters long, so i + 10 is the 6 of 60. It becomes 9, giving 90,
        // the checksum no longer matches, and Parse returns null.
        b[i + 10] = (byte)'9';
        Assert.Null(RelPrvContent.Parse(b));
    }

    [Fact]
    public void RprWithoutScannerIdGivesMinusOne()
    {
        string t = "<Rpr Checksum=\"\"><FB Builder=\"X\"><Setup Name=\"PHASE4\" Value=\"0x10\"/><Setup Name=\"KVEL\" Value=\"1.5\"/></FB></Rpr>";
        // The checksum is computed over the text while its attribute is still empty, then written
        // into that attribute.
        t = t.Replace("Checksum=\"\"", "Checksum=\"" + RelPrvContent.Checksum(t) + "\"");
        RelPrvContent c = RelPrvContent.Parse(Encoding.UTF8.GetBytes(t));
        Assert.Equal(-1, c.ScannerID());
        Assert.Null(c.ScannerIdentification());
        var setup = ((IFBlockDsp)c.ModuleBuilders()[0].Value).GlobalSetup;
        // The hex text 0x10 is parsed to 16, and 1.5 stays a double.
        Assert.Equal(16, setup["PHASE4"]);
        Assert.Equal(1.5, setup["KVEL"]);
    }
}
