/*
 * Runs motor, deflection and register tests on a ModuleManager rebuilt from the emulation RPR by
 * the constructor for every test. Hardware is initialised before each test body runs. WaitStill
 * polls an axis until it stops rotating or about 4 s have passed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using melvania.lib.HWEnv;
using melvania.sc.Deflection;
using melvania.sc.DspInfo;
using melvania.sc.ScanLib;
using Xunit;

[Collection("ModuleManager.Instance")]
public class MotorTests
{
    readonly ModuleManager mm;

    public MotorTests()
    {
        mm = BusBlocksTests.Build(BusBlocksTests.EmulationRpr());
        Assert.True(mm.InitializeHardware());
    }

    static bool WaitStill(melvania.lib.Interfaces.IMotorAxis a)
    {
        // Up to 40 polls of 100 ms each, then one last check.
        for (int i = 0; i < 40 && a.IsRotating(); i++) Thread.Sleep(100);
        return !a.IsRotating();
    }

    [Fact]
    public void PanFindsIndexAndMovesRelative()
    {
        var p = mm.GetPanAxis();
        Assert.True(p.FindAxisIndex(true));
        Assert.True(p.GetZeroPanIndexFound());
        double p0 = p.GetPosition();
        p.MoveRelative(90, 2, 10);
        // The distance to the target 90° beyond the start is measured as a short angle path and
        // must be within 0.1.
        Assert.InRange(MotorCalc.ShortAnglePath(p.GetPosition(), p0 + 90), -0.1, 0.1);
    }

    [Fact]
    public void SphericalDeflectionRunsAndStops()
    {
        var d = (FBSphericalDeflection)mm.DeflectionSystem();
        d.MirrorSpeedUp(1.0);
        d.AzimuthSpeedUp(0.5);
        // Actual speeds must be within 10% of the 1.0 mirror request and within 2% of the 0.5 pan
        // request.
        Assert.InRange(d.MirrorAxis.GetActualSpeedRps(), 0.9, 1.1);
        Assert.InRange(d.PanAxis.GetActualSpeedRps(), 0.49, 0.51);
        d.StopScan();
        Assert.True(WaitStill(d.PanAxis) && WaitStill(d.MirrorAxis));
    }

    [Fact]
    public void AxisRegistersReadBackThroughSimulator()
    {
        var a = ((FBDspMotor)mm.GetPanAxis()).mot;
        a.SetSpeed(-1.25);
        a.SetTimeout(12.5);
        Assert.Equal(-1.25, a.GetSpeed(), 6);
        Assert.Equal(12.5, a.Rrc(RM.TIMEOUT), 3);
        // The pan motor's TIMEOUT register is named M1_TIMEOUT.
        Assert.Equal("M1_TIMEOUT", DspDesc.RegName(a.RegNum(RM.TIMEOUT)));
    }

    [Fact]
    public void FailedPanInitFailsTheHardwareInit()
    {
        ((FBDspMotor)mm.GetPanAxis()).MotorSetup = new Dictionary<string, object> { { "NOPE", 1 } };
        Assert.False(mm.InitializeHardware());
    }

    [Fact]
    public void RunOnAxisNotReadyFails()
    {
        var m = (FBDspMirrorBase)mm.GetMirrorAxis();
        m.Start(50);
        // Starting the mirror a second time while it runs throws with "not ready".
        var e = Assert.Throws<ApplicationException>(() => m.Start(50));
        Assert.Contains("not ready", e.Message);
    }

    [Fact]
    public void UnknownRegisterNameIsRefused()
    {
        Assert.Throws<ArgumentException>(() => new SendMask("M0_VEL NOPE"));
        // A known name maps to its register number, and one unknown name makes the whole list
        // fail.
        Assert.Equal(new[] { 93 }, new SendMask("M0_VEL").RegsArray());
    }
}
