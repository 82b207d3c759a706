/*
 * Shared base of the scan starters. It holds the scan state, raises the section start and end
 * events, forwards filter progress to ScanProgress, and streams one section in StreamingReceive.
 * Subclasses supply Run, StopScan, AbortScan, LaserScan, CloseShutter and AttachLogToScan.
 * StreamingReceive publishes its segment and source in m_seg and m_source. SetStopRequest and
 * StopStreaming act on them through local copies, so a field reset between the null check and the
 * call does no harm. The volatile m_Cancel ends the polling loop.
 */
using System;
using System.IO;
using System.Threading;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.lib.Streaming;
using melvania.sc.HWCore;
using melvania.sc.ScanStreaming;
using melvania.sc.SurphBridge;
using norlania.lib.math.scan;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Common part of the scan starters: events, stop handling and the streaming of one scan
    /// section from its source through the FastScan chain into the scan writer.
    /// </summary>
    public abstract class ScanStarterBase : ISphericalScannerRun, IUpdater
    {
        /// <summary>
        /// Timeout for the last WaitForEndOfStream after the source is stopped. It is in the same
        /// unit as the 100 used by the polling loop.
        /// </summary>
        const int DrainTimeout = 3000;

        protected ModuleManager modules;
        protected ChainSegment m_ch;
        protected SphericalScanData m_scanData;
        /// <summary>
        /// Volatile, so the polling loop in StreamingReceive sees a cancel that another thread sets
        /// through SetStopRequest. Aborted reports the same flag.
        /// </summary>
        protected volatile bool m_Cancel;
        protected Thread m_tread;
        /// <summary>
        /// Built with this starter, so the monitor's Signal ends up in SetStopRequest.
        /// </summary>
        protected OverheatMonitor overheat;
        protected ScanWriterN _scanWriter;
        protected bool _savePrecomputedStream;
        protected IC7ProcBuffers _procBuf;
        protected long CalibLength;
        protected long calibTime;

        /// <summary>
        /// Set by StreamingReceive and never cleared. A SetStopRequest after a section has ended
        /// still reaches that finished segment's filter.
        /// </summary>
        FastScanChainSegment m_seg;
        /// <summary>
        /// Set only while StreamingReceive runs and cleared in its finally, so StopStreaming does
        /// nothing between sections.
        /// </summary>
        StreamScanHelper m_source;

        protected ScanStarterBase()
        {
            // Read once, when the starter is built. A later change of ModuleManager.Instance is
            // not seen here.
            modules = Scan.Modules;
            overheat = new OverheatMonitor(this);
        }

        public event ScanListener ScanSectionCompleted;

        public IncrementEventHandler ScanProgress { get; set; }

        public Thread MyThread
        {
            get { return m_tread; }
        }

        public ScanWriterN ScanWriter
        {
            get { return _scanWriter; }
            set { _scanWriter = value; }
        }

        public bool SavePrecomputedStream
        {
            get { return _savePrecomputedStream; }
            set { _savePrecomputedStream = value; }
        }

        public IC7ProcBuffers ProcBuf
        {
            get { return _procBuf; }
            set { _procBuf = value; }
        }

        public bool UseFastScan { get; set; }

        public bool IsMaint { get; set; }

        public ISphericalInfoProvider ScanInfo { get; set; }

        public string LogFileName { get; set; }

        public double[] TiltData { get; set; }

        public bool Aborted
        {
            get { return m_Cancel; }
        }

        /// <summary>
        /// This property and OperationModeManager both return Scan.OpModes, read again on each
        /// access.
        /// </summary>
        public OperationModeManager OpManager
        {
            get { return Scan.OpModes; }
        }

        public OperationModeManager OperationModeManager
        {
            get { return Scan.OpModes; }
        }

        public abstract bool Run(SphericalScanData _spd);

        public abstract void StopScan();

        public abstract void AbortScan();

        public virtual void OnBeforeScanSection(ChainSegment _ch)
        {
        }

        protected abstract void LaserScan();

        protected abstract void CloseShutter(CalibrSect cse, TimeStamp st);

        protected abstract void AttachLogToScan();

        /// <summary>
        /// Marks the run cancelled and asks the running FastScan filter to stop.
        /// </summary>
        public void SetStopRequest()
        {
            // The flag is set first, so the streaming loop ends even when no segment or filter
            // exists yet.
            m_Cancel = true;
            var seg = m_seg;
            if (seg != null && seg.FastScanFilter != null)
                seg.FastScanFilter.SetStopRequest();
        }

        /// <summary>
        /// Stops the running source, which then sends the end of stream.
        /// </summary>
        public void StopStreaming()
        {
            var src = m_source;
            if (src != null)
                src.Stop();
        }

        public void SetProgressHandler(IProgressUpdateFilter f)
        {
            // The lambda reads ScanProgress on every call. A handler set after this call still
            // gets progress, and while there is no handler the update is dropped.
            f.Progress = p =>
            {
                var h = ScanProgress;
                if (h != null)
                    h(p);
            };
        }

        public void RaiseEventScanSectionCompleted(ScanPhaseEventArgs e)
        {
            var h = ScanSectionCompleted;
            if (h != null)
                h(e);
        }

        protected string ScanFileName
        {
            get { return m_scanData != null ? m_scanData.ScanFileName : null; }
        }

        protected void RaiseEventOnStartScan()
        {
            // Start and end events carry the scan file name, which is null when no scan data is
            // set.
            RaiseEventScanSectionCompleted(new ScanPhaseEventArgs(ScanPhaseEvent.StartScan, "Scan Started", ScanFileName));
        }

        protected void OnEndScan()
        {
            RaiseEventScanSectionCompleted(new ScanPhaseEventArgs(ScanPhaseEvent.EndScan, "Scan Finished", ScanFileName));
        }

        public static double ElapsedSeconds(DateTime t)
        {
            return (DateTime.Now - t).TotalSeconds;
        }

        protected void ExtractConfigurationInformation(out string operatorName)
        {
            // The operator is always the logged-in user. The configuration line is written only
            // when m_scanData is set.
            operatorName = Environment.UserName;
            if (m_scanData == null)
                return;
            LogWin.Default.Log.WriteLine("Configuration {0}, HDens {1:F2}, VDens {2:F2}, passes {3}",
                m_scanData.Configuration, m_scanData.HDens, m_scanData.VDens, m_scanData.NPass);
        }

        protected void PrintLVDS(IMCBspModule mod)
        {
            if (mod == null || mod.LVDS == null)
                return;
            HWEnv.Log.WriteLine("LVDS {0}: {1}", mod.LVDS.Name, mod.LVDS.Version);
        }

        protected void LogPostScanData(DateTime start, DateTime prepare, DateTime stop)
        {
            // Example: prepare at 0 s, start at 2.5 s and stop at 62.5 s log Prepare 2.500 and
            // scan 60.000. End is the time from stop to now.
            LogWin.Default.Log.WriteLine("Prepare {0:F3} sec, scan {1:F3} sec, end {2:F3} sec",
                (start - prepare).TotalSeconds, (stop - start).TotalSeconds, ElapsedSeconds(stop));
        }

        /// <summary>
        /// Streams one section: from the replay file named in pars when set, else from hlp, until
        /// the end of stream, a stop of the FastScan filter or a cancel; then the source is stopped
        /// and the chain drained, so the writer holds every record on return.
        /// </summary>
        protected void StreamingReceive(ScanRecordParams pars, StreamScanHelper hlp, bool work)
        {
            // A null or empty sFromFile uses hlp. Otherwise a replay of that file is used and hlp
            // is ignored.
            StreamScanHelper src = string.IsNullOrEmpty(pars.sFromFile) ? hlp : new FileReplayStreamHelper(pars.sFromFile);
            if (src == null)
                throw new InvalidOperationException("No scan stream source");
            var seg = new FastScanChainSegment(src, pars, this);
            // Components are built before OnBeforeScanSection, so an override sees the full
            // segment before it is connected.
            seg.BuildChainComponents();
            OnBeforeScanSection(seg);
            // Published before anything starts, so SetStopRequest and StopStreaming can reach this
            // section.
            m_seg = seg;
            m_source = src;
            try
            {
                // Connect and start the chain before the source, so the chain is running when
                // delivery begins.
                seg.Connect();
                seg.Start();
                src.Start();
                // Polls in steps of 100 until a cancel, a stop request of the segment, or end of
                // stream.
                while (!m_Cancel && !seg.StopRequested && !seg.WaitForEndOfStream(100))
                {
                }
                if (m_Cancel)
                    seg.FastScanFilter.SetStopRequest();
                // The source is stopped on every exit path. The replay source then sends end of
                // stream, and the wait below lets the chain drain into the writer.
                src.Stop();
                seg.WaitForEndOfStream(DrainTimeout);
            }
            finally
            {
                // Runs also when connecting, starting or waiting throws. The segment stops, the
                // source reference is cleared, and the section is logged as work or calibration.
                seg.Stop();
                m_source = null;
                HWEnv.WriteLine("Scan section ({0}) ended with status {1}", work ? "work" : "calibration", pars.ScanStatus.ScanStatus);
            }
        }
    }
}
