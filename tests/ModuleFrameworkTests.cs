using System;
using System.Collections.Generic;
using System.Linq;
using melvania.lib.HWEnv;
using melvania.sc.ScanLib;
using Xunit;

[Collection("ModuleManager.Instance")]
public class ModuleFrameworkTests
{
    internal static List<string> Log = new List<string>();

    class Block : FunctionalBlock
    {
        public string N;
        public bool Throws;
        public override string name() { return N; }
        public override void InitializeHardware()
        {
            if (Throws) throw new InvalidOperationException(N);
            Log.Add(N);
        }
    }

    class RecordingHandler : ErrorHandler
    {
        public List<string> Got = new List<string>();
        public override void NotifyError(string m, Exception e, ErrorLevel l, ErrorLocation loc)
        {
            Got.Add(l + " " + loc + " " + e?.Message);
        }
    }

    static Block Add(ModuleManager mm, FBRole role, string n, int order, bool emu, bool enabled = true)
    {
        var b = new Block { N = n, InitOrder = order, InitInEmulationMode = emu, FBlockEnabled = enabled };
        mm.Fblocks.AddFunctionalBlock(role, b);
        return b;
    }

    [Fact]
    public void InitializeHardwareRunsEnabledEmulationBlocksInInitOrderAndReportsFailures()
    {
        Assert.True(HWDebugging.EmulationMode);
        var mm = new ModuleManager();
        Log.Clear();
        Add(mm, FBRole.Deflection, "defl", 90, true);
        Add(mm, FBRole.Pan, "pan", 50, true);
        Add(mm, FBRole.Shutter, "shutter", 10, false);
        Add(mm, FBRole.Mirror, "mirror", 60, true, false);
        var dsp = Add(mm, FBRole.DspController, "dsp", 45, true);
        mm.Fblocks.AddFunctionalBlock(FBRole.FB_RAW_DEFLECTION, mm.Fblocks[FBRole.Deflection]);
        Assert.True(mm.InitializeHardware());
        Assert.Equal(new[] { "dsp", "pan", "defl" }, Log);

        var old = ModuleManager.ErrHandler;
        var h = new RecordingHandler();
        ModuleManager.ErrHandler = h;
        try
        {
            Log.Clear();
            dsp.Throws = true;
            Assert.False(mm.InitializeHardware());
            Assert.Equal(new[] { "Error Hardware dsp" }, h.Got);
            Assert.Equal(new[] { "pan", "defl" }, Log);
        }
        finally { ModuleManager.ErrHandler = old; }
    }

    [Fact]
    public void FBlockCollectionFindsBlocksByRoleAndAlias()
    {
        var mm = new ModuleManager();
        var pwr = Add(mm, FBRole.FBPower, "pwr", 0, false);
        Assert.Same(pwr, mm.Fblocks[FBRole.Power]);
        Assert.Same(pwr, mm.Fblocks[FBRole.FB_POWER]);
        var drv = Add(mm, FBRole.Laser, "driver", 0, false);
        var agg = Add(mm, FBRole.Laser, "aggregate", 0, false);
        Assert.Same(agg, mm.Fblocks[FBRole.Laser]);
        Assert.Null(mm.Fblocks[FBRole.FBLaser]);
        var hv = Add(mm, FBRole.HighVoltageRec, "hv", 0, false);
        Assert.Same(hv, mm.GetHiVoltage());
        Assert.Equal(FBRole.Mirror, FunctionalBlock.RoleFromString("MirrorAxis"));
        Assert.Equal(FBRole.Pan, FunctionalBlock.RoleFromString("PanAxis"));
        Assert.Equal(FBRole.Power, FunctionalBlock.RoleFromString("FB_POWER"));
    }

    [Fact]
    public void BuilderFactoryRunsNamedBuildersInOrderAndLetsTheirErrorsOut()
    {
        var mb = new ModuleManagerBuilder();
        var d = new[]
        {
            new KeyValuePair<string, object>("TestModuleBuilder", "first"),
            new KeyValuePair<string, object>("TestFBBuilder", "second"),
        };
        Assert.Same(mb.Manager, mb.InstantiateModules(null, d));
        Assert.Equal(new[] { "first", "second" }, mb.Manager.Fblocks.AllBlocks.Cast<FunctionalBlock>().Select(b => b.name()).OrderBy(s => s));
        Assert.Equal("second", mb.Manager.Fblocks[FBRole.Freq].name());
        Assert.Throws<FormatException>(() => mb.InstantiateModules(null, new[] { new KeyValuePair<string, object>("TestModuleBuilder", "") }));
    }
}

namespace melvania.sc.InitModules
{
    using melvania.sc.ScanLib;

    public class TestModuleBuilder
    {
        ModuleManager manager = ModuleManager.Instance;
        string d;
        public TestModuleBuilder(string descr) { d = descr; }
        public void InitModule()
        {
            if (d == "") throw new FormatException();
            manager.Fblocks.AddFunctionalBlock(FBRole.Data, new Named { N = d });
        }
    }

    public class TestFBBuilder
    {
        ModuleManager manager;
        string d;
        public TestFBBuilder() { }
        public TestFBBuilder(ModuleManager mm, string descr) { manager = mm; d = descr; }
        public void InstantiateFB() { manager.Fblocks.AddFunctionalBlock(FBRole.Freq, new Named { N = d }); }
    }

    public class Named : FunctionalBlock
    {
        public string N;
        public override string name() { return N; }
    }
}
