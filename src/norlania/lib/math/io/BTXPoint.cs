/*
 * Empty value type with no fields or members.
 */
namespace norlania.lib.math.io
{
    public struct BTXPoint
    {
    }
}
