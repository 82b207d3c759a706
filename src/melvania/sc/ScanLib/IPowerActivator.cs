/*
 * A block that can power down its hardware when the application starts.
 */
namespace melvania.sc.ScanLib
{
    public interface IPowerActivator
    {
        void PowerDownOnStart();
    }
}
