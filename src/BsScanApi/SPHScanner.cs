/*
 * Drives a spherical scanner through the pan axis, camera and battery modules looked up in
 * melvania.sc.SurphBridge.Scan.Modules; these lookups return null when no modules are loaded.
 * Scans, zero search, pan moves, parking and photo series each run on a new thread stored in
 * m_thread and report their outcome through SPHNotificator.m_sphNotificator, but only when that
 * notifier is set. A scan first resets per-scan state with NewScan, writes a C3D file and, when
 * real-time imaging is requested, builds a preview bitmap that the preview-image methods read
 * column by column. The camera methods share a folder and a running file count so that each shot
 * exposes only its own new files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using IBsScanApi;
using BsEvScanApi;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.Deflection;
using melvania.sc.HWCameras;
using melvania.sc.ScanLib;
using melvania.sc.SurphBridge;
using norlania.lib.math.geom;
using norlania.lib.math.scan;

namespace BsScanApi
{
    /// <summary>
    /// Scanner with a pan axis and a rotating mirror: spherical scans, park, zero search, photos,
    /// tilt buffer and the scan preview.
    /// </summary>
    public class SPHScanner : ScannerBase, IScanner, IScannerSpherical
    {
        /// <summary>
        /// Cleared at the start of each scan; LocateZeroMarkSync copies it into the cancel flag it
        /// reports.
        /// </summary>
        protected bool m_Cancel;
        /// <summary>
        /// True only while LocateZeroMarkSync runs; its finally block resets it even when the
        /// search throws.
        /// </summary>
        protected bool AzimuthIndexSearchInProgress;
        /// <summary>
        /// Tilt values handed to each scan starter: null after EraseTiltData, an array of six zeros
        /// after ForceTiltForNextScan.
        /// </summary>
        protected double[] m_TiltData;
        /// <summary>
        /// When a scan uses real-time image resolution, this field and ImageHandler point to the
        /// same preview; the preview-image methods read through ImageHandler, and NewScan clears
        /// both.
        /// </summary>
        protected ScanPreview m_ScanImage;
        protected ScanPreview ImageHandler;
        private IScannerCalculator m_Calc;
        /// <summary>
        /// Files of the most recent shot or series only, not every file the camera has written for
        /// the scan.
        /// </summary>
        private List<string> m_Photos = new List<string>();
        /// <summary>
        /// The last launched scan; MakeSeriesOfShots takes its areas from it.
        /// </summary>
        private SphericalScanData m_LastScan;
        /// <summary>
        /// Camera, folder and file count of the current camera session; a change of camera or
        /// folder starts a new session in PrepareCamera.
        /// </summary>
        private FBCameraHelper m_Camera;
        private string m_CameraFolder;
        private int m_CameraFiles;

        public SPHScanner()
        {
        }

        /// <summary>
        /// Initialises the scanner library before attaching the static state listener; because
        /// event += adds a handler each time, every call adds another subscription.
        /// </summary>
        public static void InitializeNotifiers(bool _usbWatch)
        {
            ScannerLibBase.InitScannerLib();
            ScannerNotifier.ScannerStateChanged += new ScannerStateListener(m_scanner_ScannerStateChanged);
        }

        /// <summary>
        /// Clearing m_Camera forces PrepareCamera to start a new camera session, with the file
        /// count back at zero, at the next shot, even in an unchanged folder.
        /// </summary>
        public virtual void NewScan()
        {
            m_ScanImage = null;
            ImageHandler = null;
            m_Photos = new List<string>();
            m_Camera = null;
        }

        /// <summary>
        /// Any exception from the module lookup is turned into null, so every caller has to handle
        /// a missing axis.
        /// </summary>
        private static IAzimuthAxis PanAxis()
        {
            try
            {
                return melvania.sc.SurphBridge.Scan.Modules == null ? null : melvania.sc.SurphBridge.Scan.Modules.GetPanAxis();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null when no modules are loaded or when the wide-angle camera block is not an
        /// FBCameraHelper.
        /// </summary>
        private static FBCameraHelper Camera()
        {
            var modules = melvania.sc.SurphBridge.Scan.Modules;
            return modules == null ? null : modules.Fblocks[FBRole.FBWideAngleCamera] as FBCameraHelper;
        }

        public ISmartBattery Battery
        {
            get
            {
                var modules = melvania.sc.SurphBridge.Scan.Modules;
                return modules == null ? null : modules.Fblocks[FBRole.FBBattery] as ISmartBattery;
            }
        }

        /// <summary>
        /// Returns false, rather than throwing, when there is no pan axis.
        /// </summary>
        public bool ParkingPositionSpecified()
        {
            var pan = PanAxis();
            return pan != null && pan.GetParkingPositionSpecified();
        }

        /// <summary>
        /// Unlike ParkingPositionSpecified, this assumes a pan axis exists; check that first.
        /// </summary>
        public double ParkingPosition()
        {
            return PanAxis().GetParkingPosition();
        }

        /// <summary>
        /// Does nothing when there is no pan axis.
        /// </summary>
        public override void SetZeroPosition()
        {
            var pan = PanAxis();
            if (pan != null)
                pan.SetZeroPositionEx();
        }

        public override void CreateCalculator()
        {
            m_Calc = new ScannerCalculator();
        }

        /// <summary>
        /// Creates the calculator on first use and returns that same instance afterwards.
        /// </summary>
        public IScannerCalculator GetCalculator(object _param)
        {
            if (m_Calc == null)
                CreateCalculator();
            return m_Calc;
        }

        /// <summary>
        /// Maps scan phases to notifier calls; setting m_inter on interruption keeps
        /// _LaunchScanPolygon's finally block from reporting the interruption a second time and
        /// suppresses its preview-end notification.
        /// </summary>
        protected virtual void ss_ScanSectionCompleted(ScanPhaseEventArgs e)
        {
            var notificator = SPHNotificator.m_sphNotificator;
            switch (e.phaseEvt)
            {
                case ScanPhaseEvent.StartScan:
                    if (notificator != null) notificator.NotifyScanStarted();
                    break;
                case ScanPhaseEvent.EndScan:
                    if (notificator != null) notificator.NotifyScanFinished();
                    break;
                case ScanPhaseEvent.ScanInterrupted:
                    m_inter = true;
                    if (notificator != null) notificator.NotifyScanInterrupted();
                    break;
            }
        }

        /// <summary>
        /// Regions in degrees as {left, right, bottom, top}, with the front/back mask and the
        /// bounding sector of the polygon for the preview.
        /// </summary>
        public static double[][] ToUnits(ZPolygon _poly, out ScanRegion _preview, out PreviewMask _mask)
        {
            // With no sector, the preview region stays an empty ScanRegion; with no face, the mask
            // stays at 0.
            _mask = 0;
            _preview = new ScanRegion();
            double[][] regs = _poly.ToDoubleArray();
            bool front, back;
            // ToSector reports which faces the polygon touches, and each face sets its own bit, so
            // a polygon on both faces yields Front | Back.
            var sector = ZPolygon.ToSector(_poly.ToArray(), out front, out back);
            if (front)
                _mask |= PreviewMask.Front;
            if (back)
                _mask |= PreviewMask.Back;
            if (sector != null)
                _preview = new ScanRegion(sector[0], sector[1], sector[2], sector[3]);
            return regs;
        }

        /// <summary>
        /// Returns at once; the scan runs on a new thread that replaces m_thread, and its outcome
        /// arrives only through notifier events.
        /// </summary>
        public void LaunchScanPolygon(SphericalScanData _ssd)
        {
            m_thread = new Thread(_LaunchScanPolygon);
            m_thread.Name = "ThreadLaunchScanPolygon";
            m_thread.Start(_ssd);
        }

        private void _LaunchScanPolygon(object ob)
        {
            var spd = (SphericalScanData)ob;
            // Drops the previous scan's preview, photos and camera session before the state of the
            // new scan is set.
            NewScan();
            m_LastScan = spd;
            // Resets the flags so an earlier run cannot mark this one as interrupted or cancelled.
            m_inter = false;
            m_Cancel = false;
            try
            {
                SoundOn();
                // If opening the file or building the starter throws, the catch block reports
                // ScanInterrupted, which sets m_inter.
                var cf = ScanWriterN.OpenDiskC3DFile(spd.ScanFileName);
                m_ss = melvania.sc.ScanDeflection.ScanSphericalStarter.GetScanStarter(spd, cf, LogObject);
                m_ss.SavePrecomputedStream = SavePrecomputedStream;
                m_ss.UseFastScan = true;
                m_ss.TiltData = m_TiltData;
                // The on-the-fly processor supplies the buffer that the starter fills during the
                // scan and, when requested, the preview image.
                var ppf = new ProcessOnTheFly(spd, null, 0, 100, 45);
                m_ss.ProcBuf = ppf.GetProc();
                // Only scans with real-time image resolution get a preview; otherwise m_ScanImage
                // stays null, no preview-end notification is sent and the preview-image methods
                // return nothing.
                if (spd.UseRTImageResolution)
                {
                    m_ScanImage = ImageHandler = ppf.GetPreview();
                    // The callbacks read the notifier again on each call, so a notifier that is
                    // set or cleared during the scan is honoured.
                    m_ScanImage.SetRefreshPictureNotifier = () => { if (SPHNotificator.m_sphNotificator != null) SPHNotificator.m_sphNotificator.NotifyImageUpdated(); };
                    m_ScanImage.SetImageStatusNotifier = () => { if (SPHNotificator.m_sphNotificator != null) SPHNotificator.m_sphNotificator.NotifyImageStatus(); };
                }
                var ssp = (melvania.sc.ScanDeflection.ScanSphericalStarter)m_ss;
                ssp.LogFileName = LogFileName;
                ssp.ScanSectionCompleted += new ScanListener(ss_ScanSectionCompleted);
                // Phase events go through ss_ScanSectionCompleted, while progress goes straight to
                // the notifier.
                ssp.ScanProgress = _done => { if (SPHNotificator.m_sphNotificator != null) SPHNotificator.m_sphNotificator.NotifyScanProgress(_done); };
                ssp.StopMirrorAfterScan = StopMirrorAfterScan;
                m_ss.Run(spd);
            }
            catch (Exception e)
            {
                LogWin.TraceError(e);
                m_tw.WriteLine(e.Message);
                ss_ScanSectionCompleted(new ScanPhaseEventArgs(ScanPhaseEvent.ScanInterrupted, e.Message, spd.ScanFileName));
            }
            finally
            {
                m_tw.Flush();
                if (m_ss != null)
                {
                    // Reports an abort only when no ScanInterrupted event has already done so.
                    if (m_ss.Aborted && !m_inter && SPHNotificator.m_sphNotificator != null)
                        SPHNotificator.m_sphNotificator.NotifyScanInterrupted();
                    if (m_ss.ScanWriter != null)
                        m_ss.ScanWriter.Close();
                    // The writer is closed, then released, so the finished starter no longer holds
                    // it.
                    m_ss.ScanWriter = null;
                }
                // A preview bitmap is sent only for a preview scan that was not interrupted,
                // together with the layout from PreviewRect.
                if (spd.IsPreviewScan && m_ScanImage != null && !m_inter)
                {
                    var img = m_ScanImage.GetBMP();
                    if (img != null)
                        SPHNotificator.NotifyProcPreviewEnd(new EVProcPreviewEndArgs(img, PreviewRect()));
                }
                // Clearing m_ss is what GetImageCurrentNLines reads as a closed scan.
                m_ss = null;
            }
        }

        public void ForceTiltForNextScan()
        {
            // Six zeros, not null, are handed to every following scan until EraseTiltData is
            // called.
            m_TiltData = new double[6];
        }

        public void EraseTiltData()
        {
            m_TiltData = null;
        }

        public double[] GetTiltData()
        {
            return m_TiltData;
        }

        public void LocateZeroMark(bool _force)
        {
            // Asynchronous form of LocateZeroMarkSync; the result arrives through
            // NotifyZeroMarkFound.
            m_thread = new Thread(() => LocateZeroMarkSync(_force));
            m_thread.Name = "ThreadLocateZeroMark";
            m_thread.Start();
        }

        public void LocateZeroMarkSync(bool _force)
        {
            // If the search throws before the index is read, -500 is reported together with cancel
            // set to true.
            double idx = -500;
            bool cancel = false;
            AzimuthIndexSearchInProgress = true;
            try
            {
                var pan = PanAxis();
                // A missing pan axis throws here, and the search is then reported as cancelled.
                pan.FindAxisIndex(true);
                var d = melvania.sc.SurphBridge.Scan.Modules.DeflectionSystem() as IDeflectionSpherical;
                // Only a spherical deflection system updates its pan zero index.
                if (d != null)
                    d.UpdatePanZeroIndex();
                // Read after the search, so a cancel set while the search ran is still reported.
                cancel = m_Cancel;
                idx = pan.GetZeroPanIndex();
            }
            catch (Exception e)
            {
                m_tw.WriteLine("Exception in LocateZeroMark {0}", e.Message);
                cancel = true;
            }
            finally
            {
                // The finally block clears the flag and sends a notification on every path,
                // success or failure.
                AzimuthIndexSearchInProgress = false;
                if (SPHNotificator.m_sphNotificator != null)
                    SPHNotificator.m_sphNotificator.NotifyZeroMarkFound(idx, cancel);
            }
        }

        public void MoveToPosition(double _position)
        {
            m_thread = new Thread(() =>
            {
                bool ok = false;
                try
                {
                    // A missing axis throws and is caught, so ok stays false.
                    ok = PanAxis().MovePanTo(_position);
                }
                catch (Exception e)
                {
                    m_tw.WriteLine("Exception in MoveToPosition {0}", e.Message);
                }
                // When the move fails, the notification carries the current Position() instead of
                // the target; a failed move to 90, for example, reports wherever the axis actually
                // is.
                if (SPHNotificator.m_sphNotificator != null)
                    SPHNotificator.m_sphNotificator.NotifyPanMoved(ok ? _position : Position());
            });
            m_thread.Name = "ThreadMoveToPosition";
            m_thread.Start();
        }

        public void ParkAzimuth()
        {
            m_thread = new Thread(() =>
            {
                bool ok = false;
                try
                {
                    // A missing axis or an exception leaves ok false, and false is what
                    // NotifyParkingComplete then receives.
                    ok = PanAxis().ParkScanner();
                }
                catch (Exception e)
                {
                    m_tw.WriteLine("Exception in ParkAzimuth {0}", e.Message);
                }
                if (SPHNotificator.m_sphNotificator != null)
                    SPHNotificator.m_sphNotificator.NotifyParkingComplete(ok);
            });
            m_thread.Name = "ThreadParkAzimuth";
            m_thread.Start();
        }

        #region Preview image

        private Bitmap PreviewBitmap()
        {
            // Null when no real-time preview exists for the current scan.
            return ImageHandler == null ? null : ImageHandler.GetBMP();
        }

        public bool GetImageSize(out int NX, out int NY, out int idxF, out int idxB)
        {
            var bmp = PreviewBitmap();
            // All outputs are 0 and the result is false without a preview; otherwise idxF repeats
            // the width and idxB stays 0.
            NX = NY = idxF = idxB = 0;
            if (bmp == null)
                return false;
            NX = idxF = bmp.Width;
            NY = bmp.Height;
            return true;
        }

        /// <summary>
        /// Layout of the preview bitmap: one pixel per degree, pan in columns and mirror angle in rows from 0.
        /// </summary>
        public static ScanRect PreviewRect()
        {
            var r = new ScanRect();
            ScanRect.SetIntParams(r.ScanRectData, 360, 360, 360, 0, 360, 360, 360, 0, 0, 0, 1);
            return r;
        }

        public string GetImageScanRect()
        {
            // Null without a preview; otherwise the fixed PreviewRect layout, serialised whatever
            // size the bitmap actually has.
            return PreviewBitmap() == null ? null : PreviewRect().ScanRectData.SaveToString();
        }

        public bool GetImageCurrentIdx(ref int ptrF, ref int ptrB)
        {
            int nx, ny;
            // ptrF receives the bitmap width and ptrB zero; as out arguments, both overwrite
            // whatever the caller passed in.
            return GetImageSize(out nx, out ny, out ptrF, out ptrB);
        }

        public short[] GetScanLine(int ptr)
        {
            var bmp = PreviewBitmap();
            // Column indexes run from 0 to width - 1, so on a 360-pixel-wide bitmap ptr 360
            // already returns null.
            if (bmp == null || ptr < 0 || ptr >= bmp.Width)
                return null;
            var line = new short[bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
                line[y] = bmp.GetPixel(ptr, y).G;
            return line;
        }

        public void GetImageCurrentNLines(out int nlines, out bool closed)
        {
            int ny, idxF, idxB;
            GetImageSize(out nlines, out ny, out idxF, out idxB);
            // nlines is the bitmap width, or 0 without a preview; closed is true when no scan
            // starter is active.
            closed = (m_ss == null);
        }

        public void GetRawScanLine(int idx, out double xpix, out short[] buf)
        {
            // xpix is just the column index converted to double.
            xpix = idx;
            buf = GetScanLine(idx);
        }

        #endregion

        #region Camera

        /// <summary>
        /// The camera is prepared once a scan, or when the camera or the folder changes, so that later
        /// shots of the scan go on with its file numbering.
        /// </summary>
        private FBCameraHelper PrepareCamera(string _folder, CameraParams _params)
        {
            var cam = Camera();
            if (cam != null)
            {
                // Parameters are applied on every call, with defaults when none are given, even
                // when the session continues.
                cam.SetCameraScanParams(_params ?? new CameraParams());
                // A reference and string comparison; a new session resets the count, so SetPhotos
                // again starts from the first file.
                if (cam != m_Camera || _folder != m_CameraFolder)
                {
                    cam.NewScan(_folder);
                    m_Camera = cam;
                    m_CameraFolder = _folder;
                    m_CameraFiles = 0;
                }
            }
            // Null when there is no camera; callers then skip the shot.
            return cam;
        }

        /// <summary>
        /// The camera hands back every file of the scan; the photos are those of the last shot or series.
        /// </summary>
        private void SetPhotos(List<string> _files)
        {
            // Keeps the files beyond those already counted: with 3 counted and 5 returned, the
            // photos are the last 2 and the count becomes 5. A null list, or one shorter than the
            // count, yields no photos and leaves the count unchanged.
            m_Photos = _files == null || _files.Count < m_CameraFiles ? new List<string>() : _files.GetRange(m_CameraFiles, _files.Count - m_CameraFiles);
            m_CameraFiles += m_Photos.Count;
        }

        public void ManualShot(string _folder, CameraParams _params)
        {
            // Runs on the caller's thread, with no exception handling and no notification, unlike
            // MakeSeriesOfShots.
            var cam = PrepareCamera(_folder, _params);
            if (cam == null)
                return;
            List<string> files;
            cam.MakeSingleShot(out files);
            SetPhotos(files);
        }

        public void MakeSeriesOfShots(string _folder, CameraParams _params)
        {
            m_thread = new Thread(() =>
            {
                List<string> files = null;
                try
                {
                    var cam = PrepareCamera(_folder, _params);
                    if (cam != null)
                    {
                        // Without a previous scan, the series gets no areas.
                        double[][] areas = m_LastScan != null ? m_LastScan.Areas.GetRectangles() : new double[0][];
                        cam.MakeSeries(Position(), areas, out files);
                    }
                }
                catch (Exception e)
                {
                    m_tw.WriteLine("Exception in MakeSeriesOfShots {0}", e.Message);
                }
                // If the camera is missing or the shot throws, files stays null, so the photo list
                // is emptied and HW_ERROR is reported.
                SetPhotos(files);
                if (SPHNotificator.m_sphNotificator != null)
                    SPHNotificator.m_sphNotificator.NotifyPhotoSeriesDone(files != null ? EVCameraStatusArgs.statusType.OK : EVCameraStatusArgs.statusType.HW_ERROR);
            });
            m_thread.Name = "ThreadPhotoSeries";
            m_thread.Start();
        }

        public int GetPhotosNumber()
        {
            return m_Photos.Count;
        }

        public byte[] GetPhoto(int idx)
        {
            // Null for an index out of range or for a file that is no longer on disk; otherwise
            // the whole file is read into memory.
            if (idx < 0 || idx >= m_Photos.Count || !File.Exists(m_Photos[idx]))
                return null;
            return File.ReadAllBytes(m_Photos[idx]);
        }

        public CameraStatus GetAndUpdateCameraStatus()
        {
            var cam = Camera();
            // Goes through UpdateCameras, while GetCameraStatus only asks for the camera status;
            // both return Unavailable when there is no camera.
            return cam == null ? CameraStatus.Unavailable : cam.UpdateCameras();
        }

        public CameraStatus GetCameraStatus()
        {
            var cam = Camera();
            return cam == null ? CameraStatus.Unavailable : cam.GetCameraStatus();
        }

        public bool CameraAvailable()
        {
            return Camera() != null;
        }

        #endregion
    }
}
