/*
 * Empty type for one Cbus entry, as returned by GetCbusParams.
 */
namespace melvania.lib.RelPRV
{
    public interface IPrvCbusParam
    {
    }
}
