/*
 * Runs a static scan. GetScanStarter builds the starter with its scan info, a writer on the record
 * file and that writer's header, and returns it only if the scanner run could be prepared. Run
 * starts the motors, then for each pass prepares the operation manager, calibrates before or after
 * the pass, and streams each pan segment through ScanSection, reporting progress after each one.
 * Whatever happens, the finally block stops the axes through EndScan, logs timing, attaches the
 * log text written since Run began, and raises the end or interrupted event. m_Cancel stops the
 * loops and decides Run's return value.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.lib.Streaming;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using melvania.sc.ScanStreaming;
using melvania.sc.SurphBridge;
using norlania.lib.math.scan;
using norlania.surphpc.ispc;

namespace melvania.sc.ScanDeflection
{
    /// <summary>
    /// The static scan: every pass over every pan segment of the scan data, written through the
    /// scan writer; ends with EndScan, or ScanInterrupted when stopped.
    /// </summary>
    public class ScanSphericalStarter : ScanMirrorStarter
    {
        /// <summary>
        /// Optional log source. m_logPos is its position when Run began, so AttachLogToScan takes
        /// only the text written during this scan.
        /// </summary>
        IGetLogData m_log;
        long m_logPos;

        public ScanSphericalStarter(SphericalScanData _spd)
        {
            this.m_scanData = _spd;
        }

        /// <summary>
        /// Null when the scanner could not be prepared for the scan's configuration.
        /// </summary>
        public static ScanSphericalStarter GetScanStarter(SphericalScanData _spd, IRecFile _rf, IGetLogData _log)
        {
            // Called before the scan info and the header are built from _spd.
            UpdateSCalc(_spd);
            var rez = new ScanSphericalStarter(_spd) { m_log = _log };
            rez.ScanInfo = new SphericalScanInfoEx(_spd);
            rez.ScanWriter = new ScanWriterN(_rf);
            rez.ScanWriter.Params = CreateScanHeaderInfo(_spd);
            // The starter is built either way, but it is dropped when PrepareScannerRun fails.
            return PrepareScannerRun(_spd) ? rez : null;
        }

        public override bool Run(SphericalScanData _spd)
        {
            // A null argument keeps the scan data given to the constructor.
            if (_spd != null)
                m_scanData = _spd;
            // Both times start at now, so LogPostScanData has values even if an exception comes
            // before the motors start.
            DateTime tPrepare = DateTime.Now, tStart = DateTime.Now;
            try
            {
                m_Cancel = false;
                // Holds the scanning thread until the finally block clears it.
                m_tread = Thread.CurrentThread;
                if (m_log != null)
                    m_log.GetLogData(0, out m_logPos);
                RaiseEventOnStartScan();
                ChkMirrorIndexErrors();
                string op;
                ExtractConfigurationInformation(out op);
                ScanWriter.SaveParameters();
                StartMotorsWithTemperatureCheck();
                // tStart is taken once the motors are started, so the span before it counts as
                // preparation.
                tStart = DateTime.Now;
                // The processing buffers are created once and reused by later runs.
                if (ProcBuf == null)
                    ProcBuf = new C7ProcBuffersV2(1);
                m_areas = m_scanData.Areas.GetRectangles();
                var segs = m_scanData.PanSegments;
                // nsect is the number of sections across all passes, used for progress ranges.
                // With 2 passes of 3 segments it is 6, so section isect 4 covers 66.7 to 83.3
                // percent.
                int nsect = m_scanData.NPass * segs.Count, isect = 0;
                for (int p = 0; p < m_scanData.NPass && !m_Cancel; p++)
                {
                    OpManager.SetPassIdx(p);
                    TimeStamp st = OpManager.PrepareForScanStart();
                    CalibrSect cse = m_scanData.CalibrationOptions;
                    // Before decides whether calibration runs ahead of the pass's segments;
                    // otherwise it runs after them, unless the scan was cancelled.
                    bool before = CalSecH.Before(cse);
                    // A failed calibration ahead of a pass ends all passes, while the result of
                    // one after a pass is ignored; emulation skips calibration.
                    if (!HWDebugging.EmulationMode && before && !DoCalibration(p, cse, true, false, st))
                        break;
                    // m_iarea is a field so the section and progress code see the current segment,
                    // and isect keeps counting across passes.
                    for (m_iarea = 0; m_iarea < segs.Count && !m_Cancel; m_iarea++, isect++)
                    {
                        // In emulation a segment is streamed only when a streaming file is set,
                        // but progress is reported either way.
                        if (!HWDebugging.EmulationMode || HWDebugging.UseFileForStreaming())
                            ScanSection(p, segs[m_iarea], 100.0 * isect / nsect, 100.0 * (isect + 1) / nsect);
                        OnAfterScanSection(p, m_iarea);
                    }
                    if (!m_Cancel && !HWDebugging.EmulationMode && !before)
                        DoCalibration(p, cse, false, false, st);
                }
            }
            catch (Exception ex)
            {
                // Exceptions do not leave Run; they are logged and turn the scan into a cancelled
                // one.
                Env.WriteLine("Error: " + ex.Message + "\n" + ex.StackTrace);
                LogWin.Default.LogEx.WriteLine("Error: " + ex.Message);
                m_Cancel = true;
            }
            finally
            {
                DateTime tStop = DateTime.Now;
                // EndScan has its own try, so a failure while stopping still lets the log and the
                // end event follow.
                try
                {
                    EndScan();
                }
                catch (Exception ex)
                {
                    Env.WriteLine("Error in EndScan: {0}", ex);
                }
                LogPostScanData(tStart, tPrepare, tStop);
                AttachLogToScan();
                // A cancelled scan, including one ended by an exception, raises ScanInterrupted
                // instead of OnEndScan.
                if (!m_Cancel)
                    OnEndScan();
                else
                    RaiseEventScanSectionCompleted(new ScanPhaseEventArgs(ScanPhaseEvent.ScanInterrupted, "Scan Stopped", ScanFileName));
                m_tread = null;
            }
            return !m_Cancel;
        }

        void ScanSection(int pass, double[] seg, double prStart, double prEnd)
        {
            // LaserScan is called again at each section, ahead of streaming.
            LaserScan();
            try
            {
                // The ISO start hook speeds the pan axis up once streaming begins. It is cleared
                // in finally so it does not stay set after this section.
                CommunicationModuleHelper.OnIsoStartCall = OnStartIso;
                // time is the expected section duration in ticks: the pan span divided by
                // HSpeed*360 gives seconds. For example, a span of 90 at HSpeed 0.25 gives 90/90 =
                // 1 s, or 10,000,000 ticks.
                var pars = new ScanRecordParams
                {
                    rFile = ScanWriter.recfile,
                    rType = SavePrecomputedStream ? RecTypes.WorkPrecomputed(pass) : RecTypes.WorkTypeMFC(pass),
                    SlowProcess = ProcBuf,
                    areas = GetAreasArray(0),
                    PanStart = seg[0],
                    PanEnd = seg[1],
                    time = (long)((seg[1] - seg[0]) / (m_scanData.HSpeed * 360) * TimeSpan.TicksPerSecond),
                    ScanTermination = ScanTerminationOptions.CheckTime | ScanTerminationOptions.CheckSpeed,
                    EnableProgress = true,
                    prStart = prStart,
                    prEnd = prEnd,
                    areaNumber = m_iarea,
                    VRes = ScanInfo.VRes,
                    HRes = ScanInfo.HRes,
                    CheckPanOptions = ScanInfo.CheckPan,
                    UseAbsoluteAzimuth = ScanInfo.UseAbsoluteAzimuth,
                    ParkingPosition = ScanInfo.ParkingPosition,
                    UseParkingPosition = ScanInfo.UseParkingPosition,
                    IsMaint = IsMaint,
                    sFromFile = HWDebugging.UseFileForStreaming() ? HWDebugging.EmulationC3DFile : null,
                    _encData = OperationModeManager.GetEncoderData()
                };
                StreamingReceive(pars, OpManager.Helper, true);
            }
            finally
            {
                CommunicationModuleHelper.OnIsoStartCall = null;
                // The section-completed event is raised even when streaming throws.
                RaiseEventScanSectionCompleted(new ScanPhaseEventArgs(ScanPhaseEvent.Data, "Section completed", ScanFileName));
            }
        }

        public override void OnAfterScanSection(int idx, int iarea)
        {
            var h = ScanProgress;
            // Progress is the share of finished sections. For example, pass 1, segment 0, with 3
            // segments and 2 passes gives (3+0+1)/6, which is 66 percent.
            int n = m_scanData.NPass * m_scanData.PanSegments.Count;
            // Skipped when nobody listens or there are no sections to divide by.
            if (h != null && n > 0)
                h((int)(100.0 * (idx * m_scanData.PanSegments.Count + iarea + 1) / n));
        }

        protected override void OnStartIso()
        {
            // Without a pan axis, or in emulation, the hook does nothing.
            var pan = modules.GetPanAxis();
            if (pan != null && !HWDebugging.EmulationMode)
                pan.SpeedUp(ScanInfo.PanSpeed, pan.Acceleration);
        }

        protected override TimeStamp StartMotors()
        {
            IAzimuthAxis pan = modules.GetPanAxis();
            IMirrorAxis mir = modules.GetMirrorAxis();
            // The mirror axis must exist here. The pan axis is optional and only powered up, since
            // its speed-up waits for ISO start.
            mir.ResetCancel();
            mir.PowerUp();
            mir.SpeedUp(ScanInfo.MirrorSpeed, mir.AccelerationRps);
            if (pan != null)
            {
                pan.ResetCancel();
                pan.PowerUp();
            }
            LaserScan();
            OperationModeManager.CMEAS();
            // TimeStamp.Zero lies in the past, so its Wait returns at once.
            return TimeStamp.Zero;
        }

        protected override void EndScan()
        {
            // Mirror index errors are checked before the mirror may be stopped.
            ChkMirrorIndexErrors();
            if (StopMirrorAfterScan)
                StopMirrorMotor();
            var pan = modules.GetPanAxis();
            if (pan != null)
                pan.Stop();
        }

        /// <summary>
        /// The log written since Run began, as one comment of the scan file.
        /// </summary>
        protected override void AttachLogToScan()
        {
            // Without a log source or a writer there is nothing to attach.
            if (m_log == null || ScanWriter == null)
                return;
            long pos;
            string text = m_log.GetLogData(m_logPos, out pos);
            // An empty capture adds no comment; otherwise the text is stored as UTF-8 bytes under
            // the "Log=" key.
            if (!string.IsNullOrEmpty(text))
                ScanWriter.recfile.AddComment("Log=", Encoding.UTF8.GetBytes(text));
        }
    }
}
