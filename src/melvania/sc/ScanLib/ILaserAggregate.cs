/*
 * Laser aggregate actions, each returning a bool: scan, idle, invisible check, reset, calibrate.
 */
namespace melvania.sc.ScanLib
{
    public interface ILaserAggregate
    {
        bool LaserScan();
        bool LaserIdle();
        bool LaserCheckInvisible();
        bool LaserReset();
        bool LaserCalibrate();
    }
}
