/*
 * A functional block's name and enabled flag; a missing Enabled attribute counts as true.
 */
namespace melvania.lib.RelPRV
{
    public interface IFBlock
    {
        bool Enabled { get; }
        string Name { get; }
    }
}
