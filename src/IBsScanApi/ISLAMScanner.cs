/*
 * Marker interface with no members.
 */
namespace IBsScanApi
{
    public interface ISLAMScanner
    {
    }
}
