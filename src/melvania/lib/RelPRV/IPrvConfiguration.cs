/*
 * Looks up Cbus entries by index and name; PrvDescription's GetCbusValue throws
 * KeyNotFoundException when none match.
 */
namespace melvania.lib.RelPRV
{
    public interface IPrvConfiguration
    {
        int GetCbusValue(int index, string name);
        IPrvCbusParam GetCbusParams(int index, string name);
    }
}
