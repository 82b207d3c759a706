/*
 * Receives progress as a percentage and a line of status text.
 */
namespace melvania.lib.Gen
{
    public interface IProgress
    {
        void SetProgress(int percent);
        void SetText(string text);
    }
}
