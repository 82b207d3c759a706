/*
 * Receives, through EndProcess, the result object of a finished job.
 */
namespace melvania.processing.mflib.common
{
    public interface IResultContainer
    {
        void EndProcess(object result);
    }
}
