/*
 * Declares an empty interface with no members.
 */
namespace melvania.lib.Interfaces
{
    public interface ISafeVideoDeviceHandle
    {
    }
}
