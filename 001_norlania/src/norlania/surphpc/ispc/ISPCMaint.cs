namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Maintenance contract of the instrument.
    /// </summary>
    public interface ISPCMaint
    {
        void WriteDiagnostics();
        void SetAutoStart(bool autoStart);
        bool GetAutoStart();
    }
}
