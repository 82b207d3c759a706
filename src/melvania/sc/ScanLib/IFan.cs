/*
 * A fan whose boolean State can be read and set.
 */
namespace melvania.sc.ScanLib
{
    public interface IFan
    {
        bool State { get; set; }
    }
}
