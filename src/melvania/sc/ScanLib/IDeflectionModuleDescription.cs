/*
 * Description of a deflection module: enable flag, role name, drive parameters and encoder
 * parameters.
 */
namespace melvania.sc.ScanLib
{
    public interface IDeflectionModuleDescription : IModuleDescription
    {
        bool Enabled { get; }
        string Role { get; }
        IDeflectionParameters DeflectionParameters { get; }
        IEncoderParameters EncoderParameters { get; }
    }
}
