/*
 * Turns a timed stream of scanner packets into output records and decides when a scan segment
 * ends. FastScanChainSegment builds the chain: base components first, then a FastScanFilter, then
 * a file saver or a terminator. For each input packet the filter runs the IC7ProcBuffers processor
 * under a TimedFunction watchdog. In normal mode the processor's SaveRec callbacks append records
 * after a section header in one output packet; in calibration mode SaveCoil sends coil records in
 * packets of their own. After each packet the filter checks pan speed and elapsed time, and
 * reports any stop through ScanStatusData and StopEvent, with the connection callback needing to
 * run before samples arrive.
 */
namespace melvania.sc.ScanStreaming
{
    using melvania.lib.HWEnv;
    using melvania.lib.Streaming;
    using melvania.lib.StreamFormats;
    using melvania.sc;

    using norlania.lib.math;
    using norlania.lib.math.scan;
    using norlania.lib.system;

    using melvania.lib.Interfaces;
    using System;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Threading;
    #region FastScan

    /// <summary>
    /// Chain segment that holds one FastScanFilter plus a sink chosen from ScanRecordParams.
    /// </summary>
    public class FastScanChainSegment : ChainSegment
    {
        ScanRecordParams m_sparm;
        IUpdater m_iupd;

        FastScanFilter m_Filter;
        public FastScanChainSegment(IFilterChain _h,ScanRecordParams sparm, IUpdater iupd)
            : base(_h)
        {
            m_sparm = sparm;
            m_iupd = iupd;
        }

        /// <summary>
        /// Builds the base components first, then the filter, and registers the filter as the
        /// updater's progress handler; the sink is created after the filter, UnformattedSaveFilter
        /// when a record file is given and EmptyTerminator otherwise.
        /// </summary>
        public override void BuildChainComponents()
        {
            base.BuildChainComponents();
            m_Filter = new FastScanFilter(this, m_sparm);
            m_iupd.SetProgressHandler(m_Filter);
            if (m_sparm.rFile != null)
            {
                new UnformattedSaveFilter(this, m_sparm.rFile);
            }
            else
                new EmptyTerminator(this);
        }
        /// <summary>
        /// Null until BuildChainComponents has run.
        /// </summary>
        public FastScanFilter FastScanFilter { get { return m_Filter; } }
    }
    /// <summary>
    /// Packet filter with one input pin and one output pin; IProgressUpdateFilter lets the updater
    /// reach its progress members.
    /// </summary>
    [DeclareInPin("IN", typeof(PacketInputPin), 50), DeclareBaseOutPin("OUT")]
    public class FastScanFilter : BasePacketFilter, IProgressUpdateFilter
    {
        #region Types
        /// <summary>
        /// Word order of the four ints of one coil point; FilterPointsByAngle and FormatNextCoil
        /// read the word at offset 1 as the angle they test and store.
        /// </summary>
        public enum CoilPoints { AzimuthAngle = 0, MirrorAngle, Intensity, Distance };
        /// <summary>
        /// Word indexes inside a coil header; FilterPointsByAngle reads the point count from
        /// PointsCount, word 11.
        /// </summary>
        public enum Coilheader { Unused = 0, ExternalClock = 2, InternalClock = 4,
            StartAngle=6, EndAngle=7, MirrorStep=8, TimeStep=9, CoilNumber=10, PointsCount=11 };
        /// <summary>
        /// Holds the arguments and result of one ProcBuf call, because TimedFunction invokes
        /// ProcBuf with a single object argument that is passed as null; InpLen and OutLen count
        /// 32-bit words.
        /// </summary>
        class ProcBufParams
        {
            internal IntPtr Inp;
            internal IntPtr Out;
            internal UInt32 InpLen;
            internal UInt32 OutLen;
        };
        #endregion
        #region Constants
        const double m_qrate = 250; // 250 Mhz base frequency - used to calculate time from clock
        /// <summary>
        /// The hard stop comes at 2.5 times the requested scan time after the first packet; with a
        /// 60 s scan the hard limit is 150 s.
        /// </summary>
        const double SCAN_TIME_COEFF = 2.5;
        /// <summary>
        /// The scan aborts on the eleventh consecutive slow speed sample, since the counter must
        /// exceed this value.
        /// </summary>
        const int CHECK_PAN_COUNT = 10;
        const long CHECK_PAN_START = 100000000L; // 10 sec
        /// <summary>
        /// Minimum ratio of measured to nominal pan speed before the nominal end time.
        /// </summary>
        const double PAN_SPEED_CHECK_LIMIT = 0.25;
        /// <summary>
        /// Minimum speed ratio used after the nominal end time.
        /// </summary>
        const double PAN_SPEED_CHECK_LIMIT2 = 0.05;
        const int TIME_LIMIT = 2000; // msec, timeout for function checks
        /// <summary>
        /// Written as one 64-bit value in SaveCoil records; its high and low 32-bit halves equal
        /// MagicNumber1 and MagicNumber0, which FormatNextCoil writes as two separate words.
        /// </summary>
        const long MAGIC_NUMBER = 0x4D454F4850525553;
        /// <summary>
        /// Twelve 32-bit words, so 48 bytes.
        /// </summary>
        public const int CoilHeaderLength = 3 * 4;
        /// <summary>
        /// Keeps the low 28 bits of a point word, the angle part; with a full turn as 2^28 units,
        /// MinAngle 2^25 in FilterPointsByAngle is one eighth of a turn.
        /// </summary>
        const int ANGLE_MASK = 0xfffffff;
        private const int MagicNumber0 = 0x50525553;
        private const int MagicNumber1 = 0x4D454F48;
        #endregion
        #region common Properties

        protected BaseOutputPin m_OutPin;
        ScanRecordParams m_sparm;
        /// <summary>
        /// Bytes received, counted as four per payload quad.
        /// </summary>
        ulong m_Done;

        public ulong Received { get { return m_Done; } }

        /// <summary>
        /// Input packets that passed the stop check; SetStatus copies this into ScanStatusData.
        /// </summary>
        int m_NInpBuffers;
        /// <summary>
        /// Buffers completed by ProcBuf, not counting normal-mode buffers that held only the
        /// section header.
        /// </summary>
        int m_NOutBuf;
        /// <summary>
        /// Records appended by SaveRec.
        /// </summary>
        int m_NOutRec;

        bool m_ScanStarted = false;
        /// <summary>
        /// Requested duration in DateTime ticks, added directly to DateTime.UtcNow.Ticks; zero
        /// turns the time check off in SetEncoderDataAndMask.
        /// </summary>
        long m_ScanTime;   // scan time limit
        long m_ScanEndTime; // time limit in 100-nanosecond units (hard limit)
        /// <summary>
        /// Updated to the current tick on every sample, and by Stop and ProcessEndOfStream;
        /// SetProgress measures the remaining time from it.
        /// </summary>
        long m_ScanStopTime; // time limit in 100-nanosecond units (hard limit)
        long m_ScanStartTime; // starting time in 100-nanosecond units for time check stopping
        long m_NominalEndTime; // time limit in 100-nanosecond units (nominal limit).
        /// <summary>
        /// Pan window in processor pan units, shifted once at the first sample by the time check.
        /// </summary>
        int m_StartPan;
        int m_EndPan;
        /// <summary>
        /// Azimuth index from the encoder data; SaveCoil subtracts it, together with the parking
        /// position, from pan values.
        /// </summary>
        int m_ZeroPanIndex;

        /// <summary>
        /// Same object as ScanRecordParams.ScanStatus and the processor's statistics, so fields
        /// written here are visible to them.
        /// </summary>
        ScanStatusData m_status;

        IncrementEventHandler m_Progress;
        public IncrementEventHandler Progress { get { return m_Progress; }  set { m_Progress = value; } }
        /// <summary>
        /// Starts at -1 so that any first percent in the 0 to 100 range is reported.
        /// </summary>
        int m_prev = -1;
        double m_endPrSeg = 100.0;
        double m_startPrSeg;
        /// <summary>
        /// Sets the percent range mapped onto the scan; the constructor already loads it from
        /// prStart and prEnd.
        /// </summary>
        public void SetProgressSegment(double _start, double _end)
        {
            m_startPrSeg = _start; m_endPrSeg = _end;
        }

        #endregion
        #region speed check fields

        /// <summary>
        /// Start pan and nominal speed for the speed check, in turns and turns per tick.
        /// </summary>
        double m_startPan;
        double m_speedPan;
        /// <summary>
        /// Encoder pan count and tick of the last speed sample.
        /// </summary>
        int m_lastFPan;
        long m_lastFTime;
        /// <summary>
        /// Consecutive slow speed samples.
        /// </summary>
        int m_nPanErr;
        double m_maxdpan;

        #endregion
        #region constructor

        /// <summary>
        /// Shared by all instances; counts input connections and appears in the error report.
        /// </summary>
        static int m_StreamRuns = 0;
        /// <summary>
        /// When set, PrintStatistics reports C7 stream errors regardless of their count.
        /// </summary>
        public static bool ReportC7Errors;
        /// <summary>
        /// Reads the scan parameters, decodes the record type into mode flags and pass number,
        /// connects the processor's callbacks and sets up the watchdog around ProcBuf.
        /// </summary>
        public FastScanFilter(IFilterChain _chain, ScanRecordParams _sparm) : base("FastScan", _chain)
        {
            m_OutPin = OutPins["OUT"] as BaseOutputPin;
            m_Done = 0;
            m_sparm = _sparm;
            m_ScanTime = _sparm.time;
            m_startPrSeg = _sparm.prStart;
            m_endPrSeg = _sparm.prEnd;
            m_ScanStarted = false;
            // Degrees are converted to pan units; the cast truncates toward zero.
            m_StartPan = (int)(_sparm.PanStart * ScanFileHeader.PanUnitsPerDegree);
            m_EndPan = (int)(_sparm.PanEnd * ScanFileHeader.PanUnitsPerDegree);

            // Creates a status object when none is supplied, so m_status is set below.
            if (m_sparm.ScanStatus == null)
                m_sparm.ScanStatus = new ScanStatusData();
            m_SlowProcess = _sparm.SlowProcess;
            // Normal-mode records from the processor reach SaveRec through this callback.
            m_SlowProcess.SetSave(SaveRec);

            m_status = _sparm.ScanStatus;
            m_SlowProcess.SetScanStatistics(m_status);
            m_tag = (int)_sparm.rType;
            // A record type in the CALIBRATIONS hundreds group selects calibration mode: coils go
            // to SaveCoil, the section header and SaveRec copies are skipped, and 100 is removed
            // from the tag.
            if (m_tag / 100 == (int)hwParamGroup.CALIBRATIONS)
            {
                m_status.IsCalibr = true;
                if (m_SlowProcess.Proc != null)
                    m_SlowProcess.Proc.SetSaveCoilCallback(SaveCoil);
                m_SaveC5Records = false;
                m_tag -= 100;
            }
            // The final flag depends only on the last digit of the tag: 4 means a data section and
            // anything else a calibration section; the tens digit is the pass number, so tag 34
            // gives a data section in pass 3.
            m_status.IsCalibr = (m_tag % 10 != 4);
            m_status.PassNumber = (m_tag % 100) / 10;
            // Loads the encoder counts used by the header and pan checks, and may clear the
            // CheckTime or CheckSpeed options.
            SetEncoderDataAndMask(_sparm._encData);
            HWEnv.WriteLine("Creating FastScanFilter: Azimuth Index {0:F5} deg, Parking Pos {1:F5} deg", m_ZeroPanIndex / ScanFileHeader.PanUnitsPerDegree, _sparm.ParkingPosition / ScanFileHeader.PanUnitsPerDegree);

            // Pan check init

            m_startPan = _sparm.PanStart / 360;
            // Nominal pan speed in turns per tick; stays zero when no scan time is given, in which
            // case SetEncoderDataAndMask has already turned the time check off.
            if (m_ScanTime != 0)
                m_speedPan = (_sparm.PanEnd - _sparm.PanStart) / 360 / m_ScanTime;
            // ProcessSample calls ProcBuf only through this watchdog, and ProcBufferFailed is
            // registered as the handler for a call that does not finish in time.
            m_timfunc = new TimedFunction(ProcBuf, TIME_LIMIT, HWEnv.TraceError, ProcBufferFailed);
            m_NOutBuf = m_NOutRec = 0;
        }
        
        /// <summary>
        /// Signals StopEvent, so the next ProcessSample returns before processing.
        /// </summary>
        public void SetStopRequest()
        {
            StopEvent.Set();
        }
        #endregion
        #region Data Flow
        /// <summary>
        /// Called by the base class for an empty input queue; ends the scan by setting StopEvent
        /// without a status code.
        /// </summary>
        public override void OnEmptyQueue()
        {
            WriteToLog("StopFilter: Stop stream as 10 sec. timeout");
            StopEvent.Set();
        }
        /// <summary>
        /// False in calibration mode; chooses between header buffers filled by SaveRec and separate
        /// coil packets from SaveCoil.
        /// </summary>
        bool m_SaveC5Records = true;
        /// <summary>
        /// Runs once per input connection, before samples: copies the format, sizes output packets,
        /// builds the section header and configures the processor, in this order because
        /// InitProcBuffer passes m_mtype and m_wlen set by SetSectHeader.
        /// </summary>
        public override void OnInPinAfterReceiveConnection(IPin _in)
        {
            m_OutPin.Format = _in.Format;
            // set proper packet sizes
            if (m_SaveC5Records)
            {
                // Normal mode adds 1024 to the input packet size, or to the pin's own size when
                // the input reports zero.
                if (_in.PacketSize != 0)
                    m_OutPin.PacketSize = _in.PacketSize + 1024;
                else
                    m_OutPin.PacketSize = m_OutPin.PacketSize + 1024;
            }
            else
            {
                // Calibration mode sizes packets from the vertical resolution: with VRes 10 the
                // size is 10*360*1.2*16 + 48 + 16 = 69184, and a larger existing size is kept.
                var s = (int)(m_sparm.VRes * 360 * 1.2 * 16 + CoilHeaderLength * 4 + 16);
                m_OutPin.PacketSize = Math.Max(m_OutPin.PacketSize, s);
            }
            m_StreamRuns++;
            SetSectHeader(_in.Format);
            InitProcBuffer();
        }
        bool CheckTime()
        {
            return ((m_sparm.ScanTermination & ScanTerminationOptions.CheckTime) != 0);
        }
        bool CheckPanSpeed()
        {
            return ((m_sparm.ScanTermination & ScanTerminationOptions.CheckSpeed) != 0);
        }
        /// <summary>
        /// Handles one input packet: starts the scan clock on the first call, processes the buffer,
        /// runs the pan speed check and the time check, and sets a status when the scan must stop;
        /// it returns false only when an output buffer could not be obtained.
        /// </summary>
        protected override bool ProcessSample(PacketSample smp)
        {
            uint size = smp.PayLoadCountQuads;
            m_Done += size * 4;

            DateTime now = DateTime.UtcNow;
            long CurTime = now.Ticks;
            m_ScanStopTime = CurTime;
            bool WasStarted = m_ScanStarted;
            if (!m_ScanStarted)
            {
                // Times start at the first packet, not at construction.
                m_NominalEndTime = (CurTime + m_ScanTime);
                m_ScanEndTime = (CurTime + (long)(m_ScanTime * SCAN_TIME_COEFF));
                WriteToLog(string.Format("FastScanFilter: Scan Started, UTC time={0:HH:mm.ss.fff} Azimuth Check Option {1}", now, m_sparm.CheckPanOptions));
                WriteToLog(string.Format("Nominal End time: {0:HH:mm.ss.fff}, End time limit: {1:HH:mm.ss.fff}", new DateTime(m_NominalEndTime), new DateTime(m_ScanEndTime)));
                WriteToLog(string.Format("UseAbsoluteAzimuth: {0}, ZeroPanAngle: {1:F3}", m_sparm.UseAbsoluteAzimuth, m_ZeroPanIndex / ScanFileHeader.PanUnitsPerDegree));
                // Progress updates are turned off whenever any azimuth check option is active.
                if (m_sparm.CheckPanOptions != PanCheckOptions.None)
                    m_sparm.EnableProgress = false;
                // With the time check off the nominal end is zero, so the pan check's
                // distance-from-end test always passes.
                if (!CheckTime()) // skip time checking for extremely small starting Azimuth intervals (2D data; coordinate systems checking)
                {
                    m_ScanEndTime = m_NominalEndTime = 0;
                    m_ScanStopTime = 0;
                }
                m_ScanStarted = true;
                m_lastFTime = m_ScanStartTime = CurTime;
                // Resets a static flag of C7ProcBuffersV2 once per scan start.
                C7ProcBuffersV2.initialTimeAlign = false;
            }
            // Once any stop has been signalled, later packets are accepted but ignored.
            if (StopEvent.IsSet)
                return true;
            // update progress indicator
            if (CheckTime() && m_sparm.EnableProgress)
                SetProgress();
           
            ++m_NInpBuffers;

            if (m_SaveC5Records)
            {
                // Normal mode uses one output packet per input packet; a failed buffer request has
                // already set status 4.
                PacketSample newSample = getBuffer();
                if (newSample == null)
                    return false;

                // When RunProcBuf returns false, the packet is still delivered, with a zero-length
                // payload.
                var ret = RunProcBuf(smp.GetIntPtrBuf(), size, newSample.GetIntPtrBuf());
                uint outlen = 0;
                if (ret)
                    outlen = m_procBufPars.OutLen;
                newSample.PayLoadCountQuads = outlen;
                m_OutPin.Deliver(newSample);

                
            }
            else // calibration - send only pan and coil data
            {
                // SaveCoil clears m_sendOk if it cannot get an output buffer during this call; no
                // output pointer is passed because coils go out in their own packets.
                m_sendOk = true;
                RunProcBuf(smp.GetIntPtrBuf(), size, IntPtr.Zero);
                if (!m_sendOk) // Buffer error
                    return false;

            }

            // pan check
            var deltaTime = CurTime - m_ScanStartTime;
            // dt runs from the last speed sample, deltaTime from the first packet.
            var dt = CurTime - m_lastFTime;
            // Speed is checked only from 10 s after the start and never within 10 s of the nominal
            // end, before or after it.
            if (CheckPanSpeed() && deltaTime >= CHECK_PAN_START && Math.Abs(CurTime - m_NominalEndTime) >= CHECK_PAN_START)
            {
                // The speed is sampled once per second.
                if (dt >= TimeSpan.TicksPerSecond)
                {
                    // Pan change in turns, wrapped into plus or minus half a turn so a pass
                    // through zero counts as a small step.
                    var dpan = (m_lastPan - m_lastFPan) / (double)m_EncPan;
                    dpan -= Math.Round(dpan);
                    var sp = dpan / dt;
                    // Ratio of measured to nominal speed: for 360 degrees over 60 s, a 0.002 turn
                    // move in one second gives 0.12, below the 0.25 limit, so it counts as slow.
                    sp /= m_speedPan;
                    var slim = (CurTime > m_NominalEndTime) ? PAN_SPEED_CHECK_LIMIT2 : PAN_SPEED_CHECK_LIMIT;
                    if (sp < slim)
                    { // counter - register
                        // A normal-speed sample resets the counter, so only an unbroken run of
                        // slow samples aborts with status 2.
                        if ((++m_nPanErr) > CHECK_PAN_COUNT)
                        {
                            WriteToLog(string.Format("******** FastScanFilter: Pan encoder out of schedule! Time passed: {0:F3} sec, speed: {1:F2}% of nominal", deltaTime/TimeSpan.TicksPerSecond, sp * 100));
                            WriteToLog(string.Format("******** dtime= {0} ticks, dpan={1} arcsec", dt, dpan * 360 * 3600));
                            WriteToLog(string.Format("******** LastPan={0}, want {1}", m_lastPan, (m_startPan + deltaTime * m_speedPan) * m_EncPan));
                            WriteToLog("******** Scan is Aborted *********");
                            SetStatus(2);
                        }
                    }
                    else
                        m_nPanErr = 0;
                    // The reference moves only when a speed sample is taken, so dt spans at least
                    // one second.
                    m_lastFPan = m_lastPan;
                    m_lastFTime = CurTime;
                }

            }
            else {
                // Outside the check window the reference follows every packet, so the first check
                // starts from a recent position.
                m_lastFPan = m_lastPan;
                m_lastFTime = CurTime;
            }

            // Time Check
            bool bStop = false;
            if (CheckTime())
            {
                // Current pan in processor units after this packet was processed.
                var mpan = m_SlowProcess.GetCurPan();
                // Correct m_StartPan and m_EndPan at the start of the segment (if needed)
                if (!WasStarted)
                {
                    // On the first packet both window ends shift by the same offset, so the pan
                    // span stays the same.
                    var poff = (int)MyMath.RFraction(mpan - m_StartPan, SphericalAngle.UnitsPerTurn);
                    // azimuth shift is not more than 0.5 deg
                    m_StartPan -= poff;
                    m_EndPan -= poff;
                }

                // stop on "provisional" end (m_EndPan) only time scan is shorter than necessary
                var eps_per = 372827; // 0.5 deg
                // Stops at the hard limit, or after the nominal end once pan is within eps_per of
                // the end or the section is a calibration section; a 60 s data scan stops after 60
                // s as soon as pan reaches that point, and at 150 s at the latest.
                bStop = (CurTime >= m_ScanEndTime) || ((CurTime >= m_NominalEndTime) && ((mpan >= m_EndPan - eps_per) || m_status.IsCalibr));
            }
            if (bStop)
            {
                string sec = "Data Section";
                if (m_status.IsCalibr) sec = "Calibration Section";
                WriteToLog(string.Format("FastScanFilter: Stopping {1} Scan - Required time passed, UTC time={0:HH:mm.ss.fff}", now, sec));
                WriteToLog(string.Format("FastScanFilter: MaxDPan={0:F3} deg", m_maxdpan * 360));

                var curPan = m_SlowProcess.GetCurPan() / ScanFileHeader.PanUnitsPerDegree;
                var lastPan = m_lastPan * 360D / m_EncPan;
                HWEnv.WriteLine("Stopping Scan - Required time passed in {0} at Azimuth Angle {1:F3} (lastpan={2:F3})",
                    this.GetType(), curPan, lastPan);

                // End of stream goes downstream before status 0 sets StopEvent.
                m_OutPin.DeliverEndOfStream();
                SetStatus(0);
            }
            else if (StopEvent.IsSet)
            {
                WriteToLog("FastScanFilter: Some StopRequest");
                // A stop signalled earlier without the time condition is recorded as status 3.
                SetStatus(3);
            }
                
            return true;
        }

        /// <summary>
        /// Passes the buffers to ProcBuf through m_procBufPars and collects timing in milliseconds;
        /// returns false once Stop or the finalizer has released the watchdog.
        /// </summary>
        private bool RunProcBuf(IntPtr inpbuf, uint inplen, IntPtr outbuf)
        {
            m_procBufPars.Inp = inpbuf;
            m_procBufPars.InpLen = inplen;
            m_procBufPars.Out = outbuf;
            if (m_timfunc == null)
                return false;
            long t0;
            bool res;
            t0 = DateTime.UtcNow.Ticks;
            res = m_timfunc.Run(null, "RunProcBuf");
            t0 = (DateTime.UtcNow.Ticks - t0) / TimeSpan.TicksPerMillisecond;
            m_SumTime += t0;
            m_maxTime = Math.Max(m_maxTime, t0);
            m_NTimes++;
            // Calls over half the limit, 1000 ms, are counted separately for PrintStatistics.
            if (t0 > TIME_LIMIT / 2)
                m_NHalf++;
            return res;
        }
        /// <summary>
        /// Returns null after logging and setting status 4 when the output pin cannot supply a
        /// buffer.
        /// </summary>
        PacketSample getBuffer()
        {
            try
            {
                return (PacketSample)m_OutPin.GetDeliveryBuffer();
            }
            catch (Exception e)
            {
                HWEnv.WriteErrorLine("FastScanFilter: Exception during GetDeliveryBuffer {0}- Aborting Scan", e);
                SetStatus(4);
                return null;
            }
        }
        /// <summary>
        /// Codes set in this class: 0 time stop, 2 pan speed, 3 other stop request, 4 buffer
        /// failure, and 1 from OnInnerError directly; each call here also signals StopEvent.
        /// </summary>
        void SetStatus(int status)
        {
            m_status.ScanStatus = status;
            m_status.NInpBuffers = m_NInpBuffers;
            m_status.NOutBuffers = m_NOutBuf;
            StopEvent.Set();
        }

        

        #endregion
        #region progress

        /// <summary>
        /// Maps the remaining share of nominal time onto the progress segment: with segment 0 to
        /// 100, a 60 s scan and 15 s elapsed, Q is 0.75 and the percent is 0*0.75 + 100*0.25 + 0.5
        /// truncated, 25; Progress fires only when the percent changes.
        /// </summary>
        void SetProgress()
        {
            double Q = (m_NominalEndTime - m_ScanStopTime) / (double)(m_ScanTime);
            Q = Math.Max(0.0, Math.Min(1.0, Q));
            int Percent = (int)(m_startPrSeg*Q + m_endPrSeg*(1 - Q) + 0.5);
            if (Percent != m_prev)
            {
                m_prev = Percent;
                if (Progress != null)
                    Progress(m_prev);
            }
        }

        /// <summary>
        /// Adds stream totals; a last tag digit of 2 skips the C7 error and timing report.
        /// </summary>
        public override void PrintStatistics(TextWriter _log)
        {
            base.PrintStatistics(_log);
            double sec = 1.0e7;
            _log.WriteLine(string.Format(" Stream stopped after {0} data received, requested time={1:F3} s, total time={2:F3} s", m_Done, m_ScanTime/sec, (m_lastFTime - m_ScanStartTime)/sec));
            _log.WriteLine("Input Buffers: " + m_NInpBuffers);
            _log.WriteLine("Output Buffers: " + m_NOutBuf);
            _log.WriteLine("Output Records: " + m_NOutRec);
            if ((m_tag % 10) != 2)
            {
                bool ErrFlag;
                int NErrors;
                m_status.PrintStatistics(_log, GetSourceName, out ErrFlag, out NErrors);
                if (ErrFlag && !m_streamErrorsPrinted)
                {
                    // The error line is written at most once per filter, and only when forced,
                    // when errors exceed 10000, or after more than five input packets.
                    if (ReportC7Errors || NErrors > 10000 || m_NInpBuffers > 5)
                    {
                        HWEnv.WriteErrorLine("Errors in C7 stream: stream run=" + m_StreamRuns + " NErrors=" + NErrors);
                        m_streamErrorsPrinted = true;
                    }
                }
                _log.WriteLine("Timed calls statistics: average={0:F0} msec, max={1:F0} msec, exceed limit/2: {2:F4}%", m_SumTime/m_NTimes, m_maxTime, m_NHalf * 100/(double)m_NTimes);
            }
        }

        /// <summary>
        /// Name of a RecordSourceCodeVerbose value, otherwise two hex digits, so an undefined 31
        /// gives 1F.
        /// </summary>
        static string GetSourceName(int id)
        {
            if (Enum.IsDefined(typeof(RecordSourceCodeVerbose), (short)id))
                return ((RecordSourceCodeVerbose)(short)id).ToString();
            return string.Format("{0:X2}", id);
        }
        #endregion
        #region exception handling

        /// <summary>
        /// Marks status 1 before the base class handles the error.
        /// </summary>
        protected override bool OnInnerError(Exception e)
        {
            m_status.ScanStatus = 1;
            if (e != null)
                HWEnv.WriteLine(e.ToString());
            else
                HWEnv.WriteLine("Unknown error!!!");
            return base.OnInnerError(e);
        }
        /// <summary>
        /// Ends the processor segment when end of stream passes through.
        /// </summary>
        protected override bool ProcessEndOfStream(string name)
        {
            m_ScanStopTime = DateTime.UtcNow.Ticks;
            HWEnv.WriteLine("EndOfStream in {0} at Azimuth Angle {1:F3}",
                this.GetType(), m_SlowProcess.GetCurPan() / ScanFileHeader.PanUnitsPerDegree);
            m_SlowProcess.EndSegment();
            return base.ProcessEndOfStream(name);
        }
        public override bool OnReceiveEndOfStream(string pinname)
        {
            WriteToLog("FastScanFilter: EndOfStream Received");
            return base.OnReceiveEndOfStream(pinname);
        }
        /// <summary>
        /// Closes the watchdog and clears it, so any later RunProcBuf returns false.
        /// </summary>
        public override void Stop()
        {
            m_ScanStopTime = DateTime.UtcNow.Ticks;
            m_SlowProcess.EndSegment();
            if (m_timfunc != null)
                m_timfunc.Close();
            m_timfunc = null;
            base.Stop();
        }

        /// <summary>
        /// Closes the watchdog if Stop did not.
        /// </summary>
        ~FastScanFilter()
        {
            if (m_timfunc != null)
                m_timfunc.Close();
            m_timfunc = null;
        }
        #endregion
        #region MYSELF
        int m_EncPan;
        int m_EncMirr;
        /// <summary>
        /// Loads pan and mirror encoder counts per turn and the azimuth index; with no encoder data
        /// and CheckPanOptions None it forces Absolute and drops the speed check, which needs
        /// m_EncPan. A zero scan time drops the time check in every case.
        /// </summary>
        public void SetEncoderDataAndMask(IEncoderData _enc)
        {
            if (_enc == null)
            {
                if (m_sparm.CheckPanOptions == PanCheckOptions.None)
                {
                    HWEnv.WriteErrorLine("*** Inconsistent Encoder / PanCheckOption ");
                    m_sparm.CheckPanOptions = PanCheckOptions.Absolute;
                    m_sparm.ScanTermination &= ~ScanTerminationOptions.CheckSpeed;
                }
            }
            else
            {
                m_EncPan = _enc.EncPan;
                m_EncMirr = _enc.EncMirror;
                m_ZeroPanIndex = _enc.ZeroPanIndex;
            }
            if (m_sparm.time == 0)
                m_sparm.ScanTermination &= ~ScanTerminationOptions.CheckTime;
        }

        int m_wlen;
        int m_tag;
        int m_mtype;
        int[] m_SectHeader;

        /// <summary>
        /// Needs a RecordStreamDescriptorV2 with at least one C5RecordV2Descriptor, since RF is
        /// used without a null test; the last one enumerated wins. The header built here is copied
        /// to the front of each normal-mode output buffer.
        /// </summary>
        void SetSectHeader(StreamFormatDescriptor _FormatDescriptor)
        {
            var format = _FormatDescriptor as RecordStreamDescriptorV2;
            if (format == null)
                throw new ApplicationException(string.Format("Incompatible StreamFormat Descriptor  {0}", _FormatDescriptor.GetType()));
            C5RecordV2Descriptor RF = null;
            foreach (System.Collections.DictionaryEntry de in format.Records)
            {
                RecordFormatDescriptor rfd = de.Value as RecordFormatDescriptor;
                if (rfd is C5RecordV2Descriptor)
                    RF = rfd as C5RecordV2Descriptor;
            }
            // InitProcBuffer later passes the time-marker factor and record type to the processor.
            m_wlen = RF.getTimeMarkerFactor;
            m_mtype = RF.RecordType;
            m_SectHeader = GetC5Header.CreateHeader(RF, m_EncMirr, m_EncPan, m_tag);
        }

        /// <summary>
        /// Write position, in 32-bit words, in the current output buffer; shared by ProcBuf and
        /// SaveRec.
        /// </summary>
        int m_outPtr;
        /// <summary>
        /// Set only while the processor runs inside ProcBuf, so SaveRec can append to the current
        /// buffer.
        /// </summary>
        IntPtr m_outBuf; // just save output pointer
        /// <summary>
        /// Last pan in encoder counts, updated after each processed buffer.
        /// </summary>
        int m_lastPan;

        /// <summary>
        /// Runs at most once per filter: logs the thread and, when a record file is set, writes the
        /// input block of InpLen words as bytes to $$BadBlock.dat in that file's directory.
        /// </summary>
        void ProcBufferFailed()
        {
            if (m_failPrinted)
                return;
            m_failPrinted = true;
            HWEnv.WriteErrorLine("Timeout in ProcBuf function in FastScanFilter. Thread: {0}", Thread.CurrentThread.Name);
            var fname = m_sparm.rFile != null ? m_sparm.rFile.FileName : null;
            if (fname == null)
                return;
            var inbuf = m_procBufPars.Inp;
            var inlen = (int)m_procBufPars.InpLen * 4;
            var ffname = Path.Combine(Path.GetDirectoryName(fname), "$$BadBlock.dat");
            var fs = new FileStream(ffname, FileMode.Create, FileAccess.Write);
            byte[] data = new byte[inlen];
            Marshal.Copy(inbuf, data, 0, inlen);
            fs.Write(data, 0, inlen);
            fs.Close();
            HWEnv.WriteErrorLine("Bad block is saved in {0}", ffname);
        }

        private bool m_streamErrorsPrinted;
        private bool m_failPrinted;
        /// <summary>
        /// Body run under the watchdog. A last tag digit of 2 selects raw mode, which copies or
        /// replaces the buffer; otherwise the section header is written, the processor runs and
        /// SaveRec appends records, and OutLen becomes the number of words written.
        /// </summary>
        unsafe void ProcBuf(object arg)
        {
            IntPtr inpbuf = m_procBufPars.Inp;
            uint inplen = m_procBufPars.InpLen;
            IntPtr outbuf = m_procBufPars.Out;
            m_procBufPars.OutLen = 0;
            int inpbufw = (int)inplen;
            int* cpz = (int*)(void*)inpbuf;
            int* newbuf = (int*)(void*)outbuf;
            m_outPtr = 0;
            if (m_tag % 10 == 2)
            {
                if (outbuf != IntPtr.Zero)
                {
                    if (m_sparm.IsMaint)
                    {
                        // Maintenance raw record: tag, byte length, then every input word; 100
                        // input words give length 400 and 102 output words.
                        CheckBuffer(cpz, inpbufw);
                        newbuf[0] = m_tag;
                        newbuf[1] = inpbufw * 4;
                        for (int i = 0; i < inpbufw; i++)
                            newbuf[i + 2] = cpz[i];
                        m_outPtr = inpbufw + 2;
                    }
                    else
                    {
                        // Placeholder record of three words with a 4-byte payload.
                        newbuf[0] = 0; // no data
                        newbuf[1] = 4;
                        newbuf[2] = 0x585858;
                        m_outPtr = 3;
                    }
                }
            }
            else {
                if (m_SaveC5Records && outbuf != IntPtr.Zero)
                {
                    // The header fills the first words; word 1 is overwritten with the payload
                    // length after processing.
                    foreach (int i in m_SectHeader)
                        newbuf[m_outPtr++] = i;
                }
                m_outBuf = outbuf;

                m_status.BufId = m_NOutBuf;
                m_status.BufLength = (int)inplen;
                m_status.BufStart = inpbuf;
                m_SlowProcess.ProcBuffer(0, inpbuf, (int)inplen*4);
                // Keeps the 28-bit angle and scales it to encoder counts: 0x8000000, half a turn,
                // with EncPan 1000000 gives 500000.
                m_lastPan = (int)(((long)(m_SlowProcess.GetCurPan() & ANGLE_MASK) * m_EncPan) >> 28);
                // Cleared so SaveRec cannot write into this buffer after the call.
                m_outBuf = IntPtr.Zero;
                if (m_SaveC5Records)
                {
                    if (outbuf != IntPtr.Zero)
                        newbuf[1] = (m_outPtr - 2) * 4; // Length of buffer data
                    // Leaves OutLen at zero and m_NOutBuf unchanged, so an empty packet is
                    // delivered.
                    if (m_outPtr == m_SectHeader.Length)
                        return; // C5 Header only - no data in the buffer
                }
            }

            ++m_NOutBuf;
            m_procBufPars.OutLen = (uint)m_outPtr;
        }
        /// <summary>
        /// Counts how often each of the 32 bit positions is set across the buffer and logs the
        /// counts; the least-set position should be bit 31, and if it is bit 29 a shift by 2 is
        /// reported. Ties go to the lowest position.
        /// </summary>
        unsafe void CheckBuffer(int* outbuf, int len)
        {
            int[] counts = new int[32];
            for (int i = 0; i < len; i++)
            {
                var v = outbuf[i];
                for (int j = 0; j < 32; j++)
                {
                    counts[j] += v & 1;
                    v = v >> 1;
                }
            }
            string info = "";
            for (int j = 0; j < 32; j++)
                info += " " + counts[j];
            HWEnv.WriteLine("Bits statistics:" + info);
            int imin = 0;
            for (int k = 1; k < 32; k++)
                if (counts[k] < counts[imin])
                    imin = k;
            if (imin != 31)
                HWEnv.WriteErrorLine("FastScanFilter -- error: possible shift by {0} bits", 31 - imin);
        }

        // save in 1.3 format
        unsafe void SaveCoil(int npts, int[] _pts, long _tstart, int _tstep, int _vstep, int _ncoil)
        {
            // Calibration-mode coil output, ignored in normal mode or after a stop; points of four
            // words each are split over as many packets as needed.
            if (m_SaveC5Records || StopEvent.IsSet)
                return;

            // Save in 13.xx format
            uint j = 0;
            // Each pass fills one packet; with buf.Count 4016, maxnp is 1000, so 2500 points go
            // out as 1000, 1000 and 500.
            while (j < npts)
            {
                var buf = getBuffer();
                if (buf == null)
                {
                    m_sendOk = false;
                    return;
                }
                var ptr = buf.GetIntPtrBuf();
                // calculate length of the block to send
                var maxnp = (buf.Count - 16)/4; // maximal number of points in the record
                var np = (uint)Math.Min(maxnp, (npts - (int)j)); // number of points to put in the record
                int* newBuf = (int*)(void*)ptr;
                // Record type is the last two tag digits plus 1300; the length counts bytes after
                // the first two words, 48 header bytes plus 16 per point.
                newBuf[0] = m_tag%100 + 1300; // new record type
                newBuf[1] = 16*(int)np + CoilHeaderLength*4; //length of data (bytes)
                *(long*)(newBuf + 2) = MAGIC_NUMBER;
                *(long*)(newBuf + 4) = 0; // extref;
                *(long*)(newBuf + 6) = _tstart + (long)(_tstep*j/m_qrate); // time start (dsp time)
                // Pan bounds come from the second word of the first and last point in this packet.
                newBuf[8] = _pts[j*4+1]; // pan start
                newBuf[9] = _pts[(j+np)*4-3]; // pan end
                newBuf[10] = _vstep;
                // Time step is tstep*1e6/250, so tstep 5 gives 20000; the start time of a packet
                // beginning at point j advances by tstep*j/250 in the same way.
                newBuf[11] = (int)(_tstep*1.0e6/m_qrate); // time step (ns)
                newBuf[12] = _ncoil;
                newBuf[13] = (int)np;
                // copy data
                var pos = CoilHeaderLength + 2;
                // Points are copied after the 14 header words.
                for (int k = 0; k < np*4; k++)
                    newBuf[pos + k] = _pts[j*4 + k];
                // adjust pan positions for parking
                if (m_sparm.UseParkingPosition)
                {
                    // Subtracts parking position plus azimuth index from the first word of each
                    // copied point.
                    var parkpos = (int) (m_sparm.ParkingPosition*ScanFileHeader.PanUnitsPerDegree);
                    for (int k = 0; k < np; k++)
                        newBuf[pos + 4*k] -= (parkpos + m_ZeroPanIndex);
                }
                buf.PayLoadCountQuads = (uint)(pos + np*4);
                m_OutPin.Deliver(buf);
                j += np;
            }
        }

        // save ProcBuffer output in fastscan records
        private bool m_sendOk;
        /// <summary>
        /// Appends one processor record of len bytes at m_outPtr; valid only while ProcBuf has
        /// m_outBuf set, and does nothing in calibration mode.
        /// </summary>
        unsafe void SaveRec(IntPtr buf, int len)
        {
            if (m_SaveC5Records)
            {
                len /= 4;
                int* tbuf = (int*) (void*)buf;
                int* outbuf = (int*) (void*)m_outBuf;
                for (int i = 0; i < len; i++)
                    outbuf[m_outPtr++] = tbuf[i];
                m_NOutRec++;
            }
        }
        #endregion
        #region static utils
        /// <summary>
        /// Copies the 12-word coil header, then finds the in-range span by the masked second word
        /// of each point, read at word 13+4j. p is the first point in range and imax one past the
        /// last; both stay -1 when none is in range, which returns true. Points between them are
        /// not checked.
        /// </summary>
        public static unsafe bool FilterPointsByAngle(int* InputBuffer, int* OutputBuffer, out int imax, out int p)
        {
            const int
                MinAngle = 33554432,  // 45 deg
                MaxAngle = 234881024; // 315 deg
            p = -1;
            // Point count from header word 11.
            var npts = *(int*) ((byte*) InputBuffer + (int) Coilheader.PointsCount*4);
            int i;
            for (i = 0; i < CoilHeaderLength; i++)
                OutputBuffer[i] = InputBuffer[i];
            // find p: the first index where angle>=MinAngle
            imax = -1;
            var first = -1;
            for (var j = 0; j < npts; j++)
            {
                var v = InputBuffer[13 + 4*j];
                var angle = v & ANGLE_MASK;
                if (((uint) angle >= MinAngle) && ((uint) angle <= MaxAngle))
                {
                    first = j;
                    break;
                }
            }
            if (first < 0)
                return true; // all data is out of given angle range
            // find imax: the last index where angle is less than MaxAngle
            for (var j = npts - 1; j >= 0; j--)
            {
                var v = InputBuffer[13 + 4*j];
                var angle = v & ANGLE_MASK;
                if (((uint) angle >= MinAngle) && ((uint) angle <= MaxAngle))
                {
                    imax = j + 1;
                    break;
                }
            }
            p = first;
            return false;
        }

        /// <summary>
        /// Form next C5 format coil packet using initial index and decimating rate
        /// </summary>
        /// <param name="W">Initial fast scan coil</param>
        /// <param name="B">Output buffer</param>
        /// <param name="imax">Last available index</param>
        /// <param name="limpts">Maximal number of points in packet</param>
        /// <param name="drate">Decimation rate for point number</param>
        /// <param name="p">Index of the first item to be taken (input/output)</param>
        /// <returns>Number of points in output buffer</returns>
        public static unsafe int FormatNextCoil(int* W, int* B, int imax, int limpts, int drate, ref int p)
        {
            // Takes every drate-th point from p, up to limpts; with p 10, imax 35 and drate 4 this
            // gives (35-10-1)/4+1 = 7 points, indices 10 to 34, and p becomes 35, so the next call
            // returns 0.
            if (p >= imax)
                return 0;
            var np = (imax - p - 1) / drate + 1;
            // After capping, the header is written: words 2, 3 and 10 are left unchanged, the step
            // words 8 and 9 are multiplied by drate, and the time advances by W[9]*p/1000000.
            np = Math.Min(np, limpts); // no more than predefined maximum
            // get pointer to first point
            var cp = W + (p * 4 + CoilHeaderLength);
            // set header
            *(B + 0) = MagicNumber0;
            *(B + 1) = MagicNumber1;
            *(B + 6) = *(cp + 1);
            *(B + 7) = cp[4 * drate * (np - 1) + 1];
            *(B + 11) = np;
            *(B + 8)= *(W + 8) * drate;
            *(B + 9) = *(W + 9) * drate;
            *(long*)(B + 4) = *(long*)(W + 4) + (int)(((long)*(W + 9) * p) / 1000000);
            // put points
            var cb = B + CoilHeaderLength;
            for (var j = 0; j < np; j++)
            {
                // Source offset, in words, of the j-th taken point.
                var i = j * drate * 4;
                for (var k = 0; k < 4; k++)
                    *cb++ = cp[i++];
            }
            // p never moves past imax.
            p = Math.Min(p + np * drate, imax);
            return np;
        }
       
        #endregion
        #region init and independend check

        // procbuf params saved in temporal structure
        ProcBufParams m_procBufPars = new ProcBufParams();

        /// <summary>
        /// Null after Stop or finalization.
        /// </summary>
        TimedFunction m_timfunc; // Timer function to check failures in C code
        double m_SumTime;
        double m_maxTime;
        int m_NTimes;
        int m_NHalf;
        /// <summary>
        /// Processor supplied by ScanRecordParams; it reports records through SaveRec and, in
        /// calibration mode, coils through SaveCoil.
        /// </summary>
        IC7ProcBuffers m_SlowProcess;

        /// <summary>
        /// Only area 0 sends angle and stream settings to the processor, while the tag is set for
        /// every area; marker angles default to -36000 and 36000 when the encoder has none.
        /// </summary>
        void InitProcBuffer()
        {
            // Tens digit of the record type, so 1234 gives 3.
            var tp = (int) m_sparm.rType/10%10;
            if (m_sparm.areaNumber == 0)
            {
                double PPD = 39.55078125;
                var eaxr = m_sparm._encData.AXR * PPD;
                var vres = m_sparm.VRes;
                var hres = m_sparm.HRes;
                var areas = m_sparm.areas;
                var markerAngles = new int[2];
                var ma = m_sparm._encData.MarkerAngles;
                markerAngles[0] = (ma == null) ? -360*100 : (int) (ma[0]*PPD);
                markerAngles[1] = (ma == null) ? 360*100 : (int) (ma[1]*PPD);

                m_SlowProcess.SetAngleInfo(eaxr, hres, vres, areas, markerAngles, m_sparm.CheckPanOptions);
                m_SlowProcess.SetStreamInfo(m_mtype, m_wlen, m_EncPan, m_EncMirr);
                m_lastpass = tp;
            }
            m_SlowProcess.SetTag((int) m_sparm.rType, true);
        }
        int m_lastpass = -1;
        #endregion
    }
    #endregion//of FastScan

}
