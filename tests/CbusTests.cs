/*
 * Drives CBUS parameters and stations directly, without building from an RPR. Each block gets a
 * fresh module and a station whose address is given in Block, and the tests read back what the
 * station register received.
 */
using System;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using Xunit;

[Collection("ModuleManager.Instance")]
public class CbusTests
{
    static CBUSFunctionalBlock Block(int adr)
    {
        return new CBUSFunctionalBlock(new CBUSStation(new CBUSModule("T")) { StationName = "S" + adr, StationAddress = adr });
    }

    [Fact]
    public void RegisteredParameterIsListedAndReachesItsStationConverted()
    {
        var mm = ModuleManager.Instance = new ModuleManager();
        CBUSFunctionalBlock fb = Block(21);
        // Register makes the parameter reachable through the manager's list, which is how SoftSet
        // is reached on the next line.
        new CbusPrmDAC(CBUSParams.AmplitudeUmV, fb, 1).Register();
        ((CBUSHParameter)mm.GetCBUSParameters()[CBUSParams.AmplitudeUmV]).SoftSet(1250);
        // The DAC parameter converts 1250 to 2048 before writing it to register 1.
        Assert.Equal(2048, fb.Station.RPRM(1));
    }

    [Fact]
    public void FramesAddressTheirStationAndMaskFieldsKeepEachOther()
    {
        CBUSFunctionalBlock a = Block(22), b = Block(23);
        new CbusPrmMask(CBUSParams.cp_AM_sens_0_47, b, 0, 6).SoftSet(5);
        new CbusPrmMask(CBUSParams.cp_FM_sens_0_42k, b, 1, 6).SoftSet(3);
        // The two mask fields share one register at bit offsets 0 and 6: 5 | 3 << 6 = 197. Each
        // write keeps the other field's bits.
        Assert.Equal(5 | 3 << 6, b.Station.RPRM(CbusPrmMask.MaskRegister));
        Assert.Equal(0, a.Station.RPRM(CbusPrmMask.MaskRegister));
    }

    [Fact]
    public void StationWithoutAddressDoesNotAnswer()
    {
        var st = new CBUSStation(new CBUSModule("T")) { StationName = "PWR" };
        // A station that has no address set throws on SendCmd instead of sending.
        Assert.Throws<ApplicationException>(() => st.SendCmd("PWR DSB", CBUS_CMD.CBUS_PWR_DSB, 0, 0));
    }
}
