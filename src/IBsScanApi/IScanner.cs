/*
 * Requires only a settable log object of type IGetLogData.
 */
using norlania.surphpc.ispc;

namespace IBsScanApi
{
    public interface IScanner
    {
        IGetLogData LogObject { get; set; }
    }
}
