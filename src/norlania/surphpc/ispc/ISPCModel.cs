/*
 * Empty interface declaring no members.
 */
namespace norlania.surphpc.ispc
{
    public interface ISPCModel
    {
    }
}
