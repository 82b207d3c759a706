/*
 * Thermometer block description adding a Role string, as TSensorRoleFromString parses.
 */
namespace melvania.sc.ScanLib
{
    public interface ITSensorDescription : IFBDescription
    {
        string Role { get; }
    }
}
