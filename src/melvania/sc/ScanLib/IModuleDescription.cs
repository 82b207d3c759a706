/*
 * Identity of a module description: its id, name and serial number.
 */
namespace melvania.sc.ScanLib
{
    public interface IModuleDescription
    {
        string Id { get; }
        string Name { get; }
        string SerialNumber { get; }
    }
}
