/*
 * Builds module managers from RPR descriptions through the deflection builder and checks what
 * reaches the CBUS stations. The cases are the emulation description's blocks with the laser
 * aggregate switching its stations, a fan placed by its station, and a build that an unknown
 * receiver board stops. Build sets the PRV content and calls Cygnal.Clear before instantiating, so
 * each test starts from its own description. All tests share ModuleManager.Instance, so the xUnit
 * collection keeps them from running in parallel with the other classes in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using melvania.lib.RelPRV;
using melvania.sc.Deflection;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using melvania.sc.SurphBridge;
using Xunit;

[Collection("ModuleManager.Instance")]
public class BusBlocksTests
{
    internal static ModuleManager Build(string rpr)
    {
        // A description that SetPrvContent rejects fails the test here, before any module is
        // built.
        Assert.True(ScannerEnv.SetPrvContent(Encoding.UTF8.GetBytes(rpr)));
        Cygnal.Clear();
        var mb = new DeflectionModuleManagerBuilder();
        // The mapper wraps the builder's own manager, and InstantiateModules returns that manager
        // once it is filled.
        return mb.InstantiateModules(new CBUSMapper(mb.Manager));
    }

    internal static string EmulationRpr()
    {
        return File.ReadAllText(RprTests.Repo("src/SurphSLAMService/emulation.rpr"));
    }

    [Fact]
    public void EmulationModulesBuildAndLaserReachesItsStation()
    {
        ModuleManager mm = Build(EmulationRpr());
        Assert.NotNull(mm.GetCommunicationModule());
        Assert.True(((FBPower)mm.Fblocks[FBRole.Power]).IsDspSupported());
        Assert.IsType<FBLaser_2G>(mm.Fblocks[FBRole.FBLaser]);
        Assert.IsType<HiVoltage16>(mm.GetHiVoltage());
        Assert.Equal(6 + 4 + 1, Cygnal.U.Count);
        Assert.True(mm.InitializeHardware());

        ScannerLibBase.RestoreHWSettings();
        // After RestoreHWSettings the high-voltage station holds 400 in register 1, the value the
        // emulation description leads to.
        Assert.Equal(400, ((CBUSFunctionalBlock)mm.GetHiVoltage()).Station.RPRM(1));

        var laser = (FBLaser)mm.Fblocks[FBRole.FBLaser];
        var shutter = (FB_LaserShutter)mm.Fblocks[FBRole.FBLaserShutter];
        ILaserAggregate la = mm.GetlaserAggregate();
        Assert.True(la.LaserScan());
        // LaserScan sets both the laser enable and the shutter register to 1.
        Assert.Equal(1, laser.Station.RPRM(FBLaser.PRM_LASER_ENABLE));
        Assert.Equal(1, shutter.Station.RPRM(FB_LaserShutter.PRM_SHUTTER));
        Assert.True(la.LaserIdle());
        // LaserIdle clears only the enable register; the shutter register stays at 1.
        Assert.Equal(0, laser.Station.RPRM(FBLaser.PRM_LASER_ENABLE));
        Assert.Equal(1, shutter.Station.RPRM(FB_LaserShutter.PRM_SHUTTER));

        mm.Destroy();
        // Destroy leaves Cygnal.U empty again, so the next build starts from nothing.
        Assert.Empty(Cygnal.U);
    }

    static string Signed(string rpr)
    {
        // The checksum is computed over the text while its Checksum attribute is still empty, and
        // the result is then written into that attribute.
        return rpr.Replace("Checksum=\"\"", "Checksum=\"" + RelPrvContent.Checksum(rpr) + "\"");
    }

    [Fact]
    public void FanNamedByItsStationIsSwitchedThere()
    {
        ModuleManager mm = Build(Signed("<Rpr Checksum=\"\"><Module Builder=\"BW58\" Id=\"P\" Name=\"P\"><Station Name=\"PWR\" ID=\"7\" ADDR=\"6\"><FB Name=\"MotorFan\"/></Station></Module></Rpr>"));
        // The description names only a MotorFan block, so no optical fan exists.
        Assert.Null(mm.GetOpticalFan());
        mm.GetMotorFan().State = true;
        Assert.Equal(1, ((FBFan)mm.GetMotorFan()).Station.RPRM(FBFan.PRM_FAN));
        mm.Destroy();
    }

    [Fact]
    public void ReceiverOfUnknownBoardStopsTheBuild()
    {
        string rpr = Signed("<Rpr Checksum=\"\"><Module Builder=\"Receiver_1B\" Id=\"R\" Name=\"R\"><Station Name=\"S3DE\" ID=\"50\" ADDR=\"5\"/></Module></Rpr>");
        var e = Assert.Throws<ApplicationException>(() => Build(rpr));
        Assert.Contains("Unsupported Photoreceiver Module 50", e.Message);
        // The failed build still leaves a manager in ModuleManager.Instance, which has to be
        // destroyed before the next test in the collection.
        ModuleManager.Instance.Destroy();
    }
}
