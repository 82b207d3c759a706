using melvania.lib.Interfaces;
using norlania.lib.math.scan;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Service contract of the model host: parameters, scans, preview, pan and camera.
    /// </summary>
    public interface ISPCModel
    {
        void SetParams(SurphaserParams surphaserParams, string _id, out long _timestamp);
        SurphaserParams GetParams();
        bool SavePreferences(byte[] _prefs, string fn);
        bool SaveCurrentPreferences();
        SPCState GetStateDetails(long pos, out long newPos, out string logData, out int progress,
            out long _paramsTicks, out long _imageTicks, out long _imageUpdateTicks, out long _imageStartedTicks,
            out string _id, string oldSessionID, out string _sessionID, out BatteryInfo _bi);
        bool Transfer(byte[] data, int len, int status);
        string TransferedFileName();
        void SetWorkFolder(string path);
        bool RegisterRprFile(string path);
        double[] ConvertPixelsToRegions(SPCRectangle[] inr, string pixConverter);
        string GeneratePreviewPixtureContext(int NX, int NY, double width);
        double[] ConvertPixelsToAngles(int[] points, string pixConverter);
        int[] ConvertAnglesToPixels(double[] points, string pixConverter);
        bool Scan(ScanModeParams _scanPars);
        bool ScanFromPreset();
        int GetProgress();
        double GetPanPosition();
        string GetScanFileName();
        void SetScanFileName(string fileName);
        string GetScanDirectory();
        bool SetScanDirectory(string _dir);
        void Park();
        void SetPanPosition(double ang);
        void FindZero();
        void FindZeroSync();
        void SetZero();
        byte[] GetPreview(out string s);
        string GetPreviewContext();
        bool GetImageSize(out int NX, out int NY, out int idxF, out int idxB);
        short[] GetScanLine(int ptr);
        void GetCompressedRawScanLine(int idx, out double xpix, out byte[] buf);
        void ManualShot();
        void MakeSeriesOfShots();
        int GetPhotosNumber();
        byte[] GetPhoto(int idx);
        bool CameraAvailable();
        void ShutDown();
        void WriteToLog(string clientID, string _msg, LogType _log);
    }
}
