/*
 * Exercises the BY73C device layer in emulation, with no scanner attached. Starting and stopping
 * the data stream shows in the register hardware values and in the ISO start and stop hooks.
 * Register fields keep a soft word apart from the hardware value until Sync. Opening the scanner
 * and reloading microcode fail when no device is there.
 */
using melvania.sc.HWCore;
using Xunit;

[Collection("ModuleManager.Instance")]
public class DeviceLayerTests
{
    [Fact]
    public void BY73CStreamsAndPreparesForScanInEmulation()
    {
        var by = new BY73CModule(BY73Version.BY73_C, 0);
        var ba = new BA88_C7_Module(by, BAVersion.BA88_C7_I4);
        // Building the BA88 module with the BY73 attaches it as by.LVDS.
        Assert.Same(ba, by.LVDS);
        by.DataStream_A.Add(5);
        int starts = 0, stops = 0;
        // The static hooks count the ISO start and stop calls that the stream methods make.
        CommunicationModuleHelper.OnIsoStartCall = () => starts++;
        CommunicationModuleHelper.OnIsoStopCall = () => stops++;
        try
        {
            by.StartDataStream();
            var r = by.Registers;
            Assert.Equal(3u, r.CBUSCTR.MODE.HValue);
            // The CBUS address 5 comes from the station added to DataStream_A.
            Assert.Equal(5u, r.CBUSXDAT1.CBUS_ADR.HValue);
            Assert.Equal(0xFEu, r.CBUSXDAT1.CBUS_CMD.HValue);
            Assert.Equal(1u, r.DATCSR.ADC_Enable.HValue);
            Assert.Equal(1u, r.DATCSR.CBUSD_Enable.HValue);
            by.StopDataStream();
            Assert.Equal(0u, by.Emb[EMB.isoGO]);
            Assert.Equal(1, starts);
            Assert.Equal(1, stops);
        }
        finally
        {
            // The hooks are static, so they are cleared even on failure to keep later tests from
            // calling these lambdas.
            CommunicationModuleHelper.OnIsoStartCall = null;
            CommunicationModuleHelper.OnIsoStopCall = null;
        }

        // In emulation PrepareForScan returns TimeStamp.Zero.
        Assert.Same(TimeStamp.Zero, by.PrepareForScan());
        var main = ba._RegistersCommon.MAINCSR;
        Assert.Equal(0xFu, main.CHNLRANGE.HValue);
        Assert.Equal(0u, main.RESET.HValue);
        Assert.Equal(8u, ba._RegistersCommon.REFDIV.Ratio.HValue);
    }

    [Fact]
    public void FieldWritesGoToTheSoftWordAndReadBackAfterSync()
    {
        var r = new BY73CModule(BY73Version.BY73_T2, 0).Registers.ADCCMD;
        r.CCLK_Divider.SValue = 0x1F;
        r.LoadEnable.SetOn();
        // 0x1F written to CCLK_Divider keeps only 0xF, so the field is four bits wide.
        Assert.Equal(0xFu, r.CCLK_Divider.SValue);
        // LoadEnable adds 0x10, giving a soft word of 0x1F.
        Assert.Equal(0x1Fu, r.SValue());
        // The hardware value stays 0 until Sync.
        Assert.Equal(0u, r.CCLK_Divider.HValue);
        r.Sync();
        Assert.Equal(0xFu, r.CCLK_Divider.HValue);
        r.XIL_PROG.ForcedValue = 1;
        // The forced XIL_PROG bit adds 0x20 to the hardware read: 0x1F | 0x20 = 0x3F.
        Assert.Equal(0x3Fu, r.HRead());
        r.Reset();
        Assert.Equal(0u, r.SValue());
        // Reset clears only the soft word; the hardware read keeps 0x3F.
        Assert.Equal(0x3Fu, r.HRead());
    }

    [Fact]
    public void WithoutAScannerNothingOpensAndNoMicrocodeLoads()
    {
        Assert.False(USBDevice.IsScannerPresent());
        Assert.False(USBDevice.OpenScanner(0));
        Assert.False(USBDevice.Instance.Ready);
        // With no scanner open, ScannerIdN stays at -1.
        Assert.Equal(-1, BYUSB0.ScannerIdN);
        Assert.False(new BY73CModule(BY73Version.BY73_C, 0).ReloadMicrocode());
    }
}
