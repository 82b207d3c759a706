/*
 * Checks ModuleManager.InitializeHardware on stub blocks that add their names to the static Log as
 * they initialise. The test registers five blocks with different init orders, emulation flags and
 * one disabled block, then initialises twice. In the second run the dsp block throws, and a
 * recording handler put in place of the static ErrHandler receives the failure. The old handler is
 * put back in finally, so other tests keep it.
 */
using System;
using System.Collections.Generic;
using melvania.lib.HWEnv;
using melvania.sc.ScanLib;
using Xunit;

/// <summary>
/// Shares an xUnit collection with the other tests that touch ModuleManager statics, so none of
/// them run in parallel.
/// </summary>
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
            // Records level, location and exception message, for example "Error Hardware dsp".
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
        // The same deflection block is registered under a second role, and "defl" still appears
        // only once below.
        mm.Fblocks.AddFunctionalBlock(FBRole.FB_RAW_DEFLECTION, mm.Fblocks[FBRole.Deflection]);
        Assert.True(mm.InitializeHardware());
        // Blocks run in InitOrder 45, 50, 90. Shutter is skipped because it is not initialised in
        // emulation mode, and mirror is skipped because it is disabled.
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
            // The failing block does not stop the later ones, yet the whole run reports false.
            Assert.Equal(new[] { "pan", "defl" }, Log);
        }
        finally { ModuleManager.ErrHandler = old; }
    }
}
