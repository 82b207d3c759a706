/*
 * A laser that can be switched on and off.
 */
namespace melvania.sc.ScanLib
{
    public interface ILaser
    {
        void On();
        void Off();
    }
}
