/*
 * Settings of one streamed section, carried to StreamingReceive and the FastScan chain. The fields
 * are public and not checked here.
 */
using melvania.lib.Interfaces;
using melvania.lib.Streaming;

namespace melvania.sc.ScanStreaming
{
    /// <summary>
    /// What one streamed section records and when it ends. Angles in degrees, times in 100-ns
    /// ticks.
    /// </summary>
    public class ScanRecordParams
    {
        public ulong len;
        public long time;
        public IRecFile rFile;
        public RecType rType;
        public IC7ProcBuffers SlowProcess;
        public double[][] areas;
        public double VRes;
        public double HRes;
        public double prStart;
        public double prEnd;
        public double PanStart;
        public double PanEnd;
        public PanCheckOptions CheckPanOptions;
        public ScanTerminationOptions ScanTermination;
        public bool IsMaint;
        public bool EnableProgress;
        public bool UseAbsoluteAzimuth;
        public bool UseParkingPosition;
        public int ParkingPosition;
        public int areaNumber;
        /// <summary>
        /// When non-empty, StreamingReceive replays this file instead of the device stream.
        /// </summary>
        public string sFromFile;
        public IEncoderData _encData;
        /// <summary>
        /// Must be set before StreamingReceive, whose finally reads ScanStatus.ScanStatus.
        /// </summary>
        public ScanStatusData ScanStatus;
    }
}
