using norlania.lib.math.scan;

namespace IBsScanApi
{
    /// <summary>
    /// Scanner with a pan axis and a rotating mirror.
    /// </summary>
    public interface IScannerSpherical
    {
        IScannerCalculator GetCalculator(object _param);
        void LaunchScanPolygon(SphericalScanData _ssd);
        void LocateZeroMark(bool _force);
        void LocateZeroMarkSync(bool _force);
        void MoveToPosition(double _position);
        void ParkAzimuth();
        bool ParkingPositionSpecified();
    }
}
