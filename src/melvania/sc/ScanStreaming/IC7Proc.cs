/*
 * Takes only the callback that receives decoded coils.
 */
namespace melvania.sc.ScanStreaming
{
    public interface IC7Proc
    {
        void SetSaveCoilCallback(SaveCoilHandler save);
    }
}
