namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Service contract of the Surphaser model: state, folders, fans and calibration.
    /// </summary>
    public interface ISurphaserModel
    {
        SPCState GetState();
        string GetWorkFolder();
        string GetC3DFolder();
        void Stop();
        bool GetFanStatus();
        void SetFanStatus(bool val);
        int GetScannerID();
        string[] GetScannerConfigs();
        string GetScannerDefaultConfig();
        bool SetRpr(byte[] _bxml);
        byte[] GetPreferences();
        void SetPreferences(byte[] _pref);
        int GetTiltMode();
        void SetTiltMode(int val);
        void EraseTiltData();
        double GetTiltValue();
        void SetDetailedLog(bool detailedLog);
    }
}
