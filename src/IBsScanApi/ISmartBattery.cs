/*
 * Battery module contract with one call that returns a filled BatteryInfo.
 */
using melvania.lib.Interfaces;

namespace IBsScanApi
{
    public interface ISmartBattery
    {
        BatteryInfo FillBatteryInfo();
    }
}
