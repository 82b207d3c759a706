/*
 * Base of chain steps that take resolved lines, one per Process call.
 */
namespace melvania.processing.mflib.common
{
    public abstract class MFProcessResolvedPoints : MFProcess
    {
        public abstract void Process(MFResolvedPtsLine pts);
    }
}
