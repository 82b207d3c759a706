/*
 * Runs photo series for a camera mounted on an azimuth axis. Scan settings arrive through
 * SetCameraScanParams and reach the camera in NewScan, which gives the camera its folder before a
 * series. MakeSeries turns the requested areas into pan angles through GetBestAngles, FindAngles
 * and ImproveAngles. For each angle it moves the axis, waits until the reported position settles,
 * shoots, and reports progress with the ACT_ codes. A stop request, shared through m_StopRequest,
 * ends the loop between moves and is cleared when the series ends.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using melvania.lib.HWEnv;
using melvania.lib.Gen;
using melvania.lib.Interfaces;
using JetBrains.Annotations;

using melvania.sc.ScanLib;

#endregion

namespace melvania.sc.HWCameras
{
    public class FBCameraHelper : FunctionalBlock, ICameraHelper
    {
        private static LogWin Log { get { return LogWin.Default; } }

        #region Constants (2)

        /// <summary>
        /// Progress codes sent to the callback. A series opens with ACT_STARTED and closes with
        /// ACT_FINISHED, and each shot is bracketed by ACT_STARTSHOT and ACT_ENDSHOT. ACT_FAILURE
        /// reports a failed shot or a failed finish.
        /// </summary>
        public const int ACT_STARTED = 0;
        public const int ACT_FINISHED = 1;
        public const int ACT_STARTSHOT = 2;
        public const int ACT_ENDSHOT = 3;
        public const int ACT_FAILURE = 4;

        #endregion

        #region Fields (6)

        [NotNull] private readonly FBCameraBase m_camera;
        [NotNull] private readonly IAzimuthAxis m_pan;

        /// <summary>
        /// Kept so that NewScan can push the same parameters to the camera again before each scan.
        /// </summary>
        public CameraParams m_cameraParams;

        private Action<int> _callBack;

        protected bool m_PhotoSeriesRunning;

        /// <summary>
        /// Set by SetStopRequest and cleared only at the end of MakeSeries. A request made while no
        /// series runs therefore stops the next MakeSeries that has areas, before its first move.
        /// </summary>
        public bool m_StopRequest;

        #endregion

        #region Constructors (1)

        public FBCameraHelper(FBCameraBase _camera, [NotNull] IAzimuthAxis _az)
        {
            OptimalBrightness = 90;
            TWait = 3.0;
            ConnectEveryShot = false;
            AdjustEveryShot = false;
            m_pan = _az;
            m_camera = _camera;
            // Outside emulation mode the camera gets a do-nothing callback until SetCallBack
            // installs a real one.
            if (!HWDebugging.EmulationMode)
            {
                m_camera.CallBack = x => { };
            }
        }

        #endregion

        #region Properties (12)

        public void SetCameraScanParams(CameraParams _params)
        {
            m_cameraParams = _params;
            MakeSeriesBeforeScan = _params.MakeSeriesBeforeScan;

            // HAngle is the angular step between shots: the forced horizontal step when one is
            // requested, otherwise the camera's own value.
            if (_params.ForceHorizontalStep) { HAngle = _params.HorizontalStep; }
            else { HAngle = m_camera.HAngle; }

            DirAngle = m_camera.DirAngle;
            TWait = _params.TWait;
            ConnectEveryShot = _params.ConnectEveryShot;
            OptimalBrightness = _params.OptimalBrightness;
            AdjustEveryShot = _params.AdjustEveryShot;
            m_camera.SetParameters(_params);
        }

        public void InitializeCamera()
        {
            m_camera.UpdateCameraStatus();
            m_camera.InitializeHardware();
        }

        public bool MakeSeriesBeforeScan { get; set; }
        public int OptimalBrightness { get; set; }

        public double HAngle { get; set; }

        public double DirAngle { get; set; }

        public double TWait { get; set; }

        public bool ConnectEveryShot { get; set; }

        public bool AdjustEveryShot { get; set; }

        public CameraStatus CameraStatus
        {
            get
            {
                return m_camera.GetCameraStatus();
            }
        }

        /// <summary>
        /// The cast truncates toward zero, so a camera step of 47.8 reads as 47.
        /// </summary>
        public int DefaultHAngle
        {
            get { return (int)m_camera.HAngle; }
        }

        public bool ScanPhotoRequested
        {
            get { return MakeSeriesBeforeScan; }
        }

        #endregion Properties

        #region Methods (40)

        public CameraStatus GetCameraStatus()
        {
            return m_camera.GetCameraStatus();
        }

        /// <summary>
        /// This is the call that asks the camera to refresh its status; CameraStatus and
        /// GetCameraStatus only read it.
        /// </summary>
        public CameraStatus UpdateCameras()
        {
            return m_camera.UpdateCameraStatus();
        }

        public void Disconnect()
        {
            m_camera.Disconnect();
        }

        /// <summary>
        /// Must follow SetCameraScanParams, since m_cameraParams is passed on as is. The helper's
        /// HAngle and DirAngle overwrite the camera's before the folder is set.
        /// </summary>
        public void NewScan(string folder)
        {
            m_camera.SetParameters(m_cameraParams);
            m_camera.HAngle = HAngle;
            m_camera.DirAngle = DirAngle;
            m_camera.PrepareCameraForScan(folder);
        }

        public List<string> MakeSeries(
            double pantarget,
            double[][] areas,
            out List<string> files)
        {
            // The pan start is read from the axis now, and the four-argument overload does the
            // work.
            files = null;
            double pancurrent = GetCurPan();
            return MakeSeries(pancurrent, pantarget, areas, out files);
        }

        public bool IsSeriesRunning
        {
            get { return IsPhotoSeriesRunning; }
        }

        public bool IsPhotoSeriesRunning
        {
            get { return m_PhotoSeriesRunning; }
        }

        /// <summary>
        /// Stored here for the helper's own codes and handed to the camera, so both report to the
        /// same listener.
        /// </summary>
        public void SetCallBack(Action<int> _act)
        {
            _callBack = _act;
            m_camera.CallBack = _act;
        }

        public void CallBack(int msg)
        {
            if (_callBack != null)
            {
                _callBack(msg);
            }
        }

        public void SetStopRequest()
        {
            m_StopRequest = true;
            m_camera.SetStopRequest();
        }

        private double GetCurPan()
        {
            return m_pan.GetPosition();
        }

        private void PanGoto(double _ang)
        {
            m_pan.FindAxisIndex(true);
            Log.Log.WriteLine("Movement step in CameraHelper: {0:F3} deg", _ang);
            // Moves use the axis return speed and its configured acceleration.
            double speed = m_pan.GetReturnSpeed();
            double curpos = m_pan.GetPosition();
            double diff = _ang - curpos;
            // Reduces the move to the shorter way round. From 350 to 10, diff is -340;
            // Math.Round(-0.944) is -1, so the axis turns +20.
            diff -= Math.Round(diff/360.0)*360;
            m_pan.MoveRelative(diff, speed, m_pan.Acceleration);
        }

        protected List<double> GetBestAngles(
            double pancurrent,
            double pantarget,
            double[][] areas)
        {
            var segments = new List<double[]>();
            foreach (double[] area in areas)
            {
                // Each area is read by index. [0] and [1] give the span that becomes a pan
                // segment, and the midpoint of [2] and [3] decides whether the span is used as is
                // (midpoint in [0,180)) or turned by 180.
                var ang = (area[2] + area[3])/2;
                double d = ang >= 0 && ang < 180 ? 0 : 180;
                // The segment is then offset by -DirAngle and shifted by whole turns so that its
                // start lands in [0,360). Example: area {30, 60, 200, 220} with DirAngle 0 gives
                // midpoint 210 and d = 180, so the segment is {210, 240}.
                d -= DirAngle;
                d -= Math.Floor((area[0] + d)/360)*360;
                segments.Add(new[] {area[0] + d, area[1] + d});
            }
            List<double> angles = FindAngles(segments, HAngle);

            var res = ImproveAngles(angles, pancurrent, pantarget);
            // The final angles are folded into [0,360), so the 360 added while rotating in
            // ImproveAngles does not survive.
            return res.ConvertAll(x => x - 360*Math.Floor(x/360));
        }

        /// <summary>
        /// Orders the shot angles for travel and needs a non-empty list. When the angles span at
        /// least 180 degrees, the list is rotated to start at the first angle at or beyond StartPan
        /// + 1, after sstart is shifted by a turn if it lies outside the list's range. If no angle
        /// qualifies (ind = n), the order is kept. The list is then reversed when starting from the
        /// far end saves more than 5 degrees of combined travel.
        /// </summary>
        protected List<double> ImproveAngles(List<double> angles, double StartPan, double EndPan)
        {
            var n = angles.Count;
            if (angles[n - 1] - angles[0] >= 180)
            {
                double sstart = StartPan + 1;
                if (sstart <= angles[n - 1] - 360)
                {
                    sstart += 360;
                }

                if (sstart > angles[0] + 360)
                {
                    sstart -= 360;
                }

                int ind = angles.FindIndex(x => x >= sstart);
                if (ind < 0)
                {
                    ind = n;
                }

                var rotated = new List<double>();
                int i;
                for (i = 0; i < n; i++)
                {
                    // Entries moved in front get 360 added. Both hdist and the final fold in
                    // GetBestAngles repeat every 360 degrees, so this does not change where the
                    // axis goes.
                    rotated.Add(angles[(i + ind)%n] + (i < ind ? 360 : 0));
                }
                angles = rotated;
            }

            double d1 = hdist(angles[0] - StartPan) + hdist(angles[n - 1] - EndPan);
            double d2 = hdist(angles[0] - EndPan) + hdist(angles[n - 1] - StartPan);
            // Example: with angles {30, 120}, StartPan 130 and EndPan 20, d1 = 100 + 100 = 200 and
            // d2 = 10 + 10 = 20, so the list becomes {120, 30}. The 5-degree margin keeps near
            // ties in their current order.
            if (d1 > d2 + 5)
            {
                angles.Reverse();
            }
            return angles;
        }

        /// <summary>
        /// Sorts Segments in place by start, which the gap search needs, and requires at least one
        /// segment. The largest uncovered gap decides where the sweep begins, so no group of shots
        /// straddles it.
        /// </summary>
        private List<double> FindAngles(List<double[]> Segments, double hstep)
        {
            Segments.Sort((a, b) => a[0].CompareTo(b[0]));
            int n = Segments.Count;
            int i, j;
            double maxGap = -1, gap;
            double maxEnd = Segments[0][1];
            int ibeg = 0;
            for (i = 1; i < n; i++)
            {
                gap = Segments[i][0] - maxEnd;
                maxEnd = Math.Max(maxEnd, Segments[i][1]);
                if (gap > maxGap)
                {
                    maxGap = gap;
                    ibeg = i;
                }
            }
            // The wrap-around gap runs from the furthest coverage end to the first start plus 360.
            // Because the comparison is strict, a tie keeps the inner gap.
            gap = Segments[0][0] + 360 - maxEnd;
            if (gap > maxGap)
            {
                maxGap = gap;
                ibeg = 0;
            }
            double delta = 0;
            var angles = new List<double>();
            if (maxGap <= 0)
            {
                // Full coverage gives evenly spaced angles from 0. Example: hstep 50 gives
                // ceil(7.2) = 8 angles, 45 degrees apart.
                var nangles = (int)Math.Ceiling(360/hstep);
                for (j = 0; j < nangles; j++)
                {
                    angles.Add((360.0/nangles)*j + delta);
                }
            }
            else
            {
                double beg, end;
                double oldbeg = Segments[ibeg][0];
                double oldend = Segments[ibeg][1];

                // Walks the other segments starting after ibeg, adding 360 to those past the wrap
                // so that starts keep rising. The current group [oldbeg, oldend] needs
                // ceil(length/hstep) shots, which reach bg. A segment starting before bg joins the
                // group; otherwise the group is emitted with its shots centred in equal slices.
                // Example: group [10, 70] with hstep 40 gives 2 shots with slice 30, at 25 and 55.
                for (i = 1; i < n; i++)
                {
                    double shift = 0;
                    j = ibeg + i;
                    if (j >= n)
                    {
                        j -= n;
                        shift = 360;
                    }
                    beg = Segments[j][0] + shift;
                    end = Segments[j][1] + shift;
                    var nangles = (int)Math.Ceiling((oldend - oldbeg)/hstep);
                    var bg = oldbeg + nangles*hstep;
                    if (beg < bg)
                    {
                        oldend = Math.Max(oldend, end);
                    }
                    else
                    {
                        var dl = (oldend - oldbeg)/nangles;
                        for (j = 0; j < nangles; j++)
                        {
                            angles.Add(oldbeg + (j + 0.5)*dl + delta);
                        }

                        oldbeg = beg;
                        oldend = end;
                    }
                }
                // The last open group is emitted after the loop.
                var nangl = (int)Math.Ceiling((oldend - oldbeg)/hstep);
                var dlt = (oldend - oldbeg)/nangl;
                for (j = 0; j < nangl; j++)
                {
                    angles.Add(oldbeg + (j + 0.5)*dlt + delta);
                }
            }
            return angles;
        }

        private double hdist(double a)
        {
            // Angular distance folded into [0,180]. Example: hdist(350) = |350 - 360| = 10.
            return Math.Abs(a - (Math.Round(a/360))*360);
        }

        /// <summary>
        /// Shoots once, tagged with the pan read beforehand, without moving the axis. It sends the
        /// same callback codes as a one-shot series.
        /// </summary>
        public List<string> MakeSingleShot(out List<string> files)
        {
            double pancurrent = GetCurPan();
            CallBack(ACT_STARTED); // start photo series
            m_camera.CheckCameraOn();
            CallBack(ACT_STARTSHOT); // start single shot
            m_camera.MakeShot(pancurrent); // make single shot
            CallBack(ACT_ENDSHOT); // end single shot
            var ret = m_camera.FinishSeries(out files); // finish series with single shot
            CallBack(ACT_FINISHED); // end photo series
            return ret;
        }

        public List<string> MakeSeries(double pancurrent, double pantarget, double[][] areas,
                                       out List<string> files)
        {
            files = null;
            // With no areas the axis is only turned to pantarget, and null is returned with files
            // left null.
            if (areas.Length == 0)
            {
                HWEnv.WriteLine("Empty Areas - nothing to take photographs of");
                PanGoto(pantarget);
                return null;
            }
            Log.LogEx.WriteLine("PanCurrent: {0} PanTarget: {1} DirAngle: {2}", pancurrent, pantarget, DirAngle);

            List<double> angles = GetBestAngles(pancurrent, pantarget, areas);
            files = new List<string>();
            // any is reset at the top of every pass. It is true after the loop only when every
            // angle was shot, because a stop or a failed shot breaks out while it is false.
            bool any = false;
            var iscorr = true;
            List<string> result = null;
            try
            {
                CallBack(ACT_STARTED); // start photo series
                m_camera.CheckCameraOn();
                m_PhotoSeriesRunning = true;
                for (int k = 0; k < angles.Count; ++k)
                {
                    any = false;
                    double angle0 = angles[k];
                    // Folds the angle into [-180,180] for the axis; for example, 270 becomes -90.
                    var angle = angle0 - Math.Round(angle0/360)*360;
                    if (TestStopRequest()) break;
                    PanGoto(angle);
                    if (TestStopRequest()) break;
                    // The settled position, not the planned angle, is recorded with the shot.
                    angle = WaitForStabilization();
                    Log.LogEx.WriteLine("Taking image {0} of {1} at angle {2:F2}", k + 1, angles.Count, angle);
                    CallBack(ACT_STARTSHOT); //start shot
                    iscorr = m_camera.MakeShot(angle);
                    if (!iscorr)
                    {
                        CallBack(ACT_FAILURE); // failure
                        break;
                    }
                    CallBack(ACT_ENDSHOT); //end shot
                    any = true;
                }
            }
            finally
            {
                // The axis is sent to pantarget and the series finished only after all angles were
                // shot and no stop was requested. Otherwise result stays null and files stays the
                // empty list.
                if (any && !TestStopRequest())
                {
                    try
                    {
                        PanGoto(pantarget);
                        result = m_camera.FinishSeries(out files); // end series
                        CallBack(ACT_ENDSHOT); // end series
                    }
                    catch (Exception e)
                    {
                        Log.LogEx.WriteLine("***Camera: finishing the series failed: {0}", e.Message);
                        files = null;
                        CallBack(ACT_FAILURE); // failure
                    }
                }
                // These lines run on every exit, so neither the running flag nor a stop request
                // carries over to the next series.
                m_PhotoSeriesRunning = false; // end series
                m_StopRequest = false; // end series
                CallBack(ACT_FINISHED); // end photo series
            }
            return result;
        }

        /// <summary>
        /// Polls the axis every 200 ms until two readings differ by less than 0.01 degrees, then
        /// returns the last reading.
        /// </summary>
        private double WaitForStabilization()
        {
            var pos = GetCurPan();
            double prevPos;
            double diff;
            do
            {
                System.Threading.Thread.Sleep(200);
                prevPos = pos;
                pos = GetCurPan();
                diff = pos - prevPos;
            } while (Math.Abs(diff) >= 0.01);
            return pos;
        }

        private bool TestStopRequest()
        {
            if (!m_StopRequest) return false;
            Log.LogEx.WriteLine("***Camera: Stop scan requested.");
            return true;
        }

        #endregion Methods

        #region Methods (4)

        public override string name()
        {
            return "FBCameraHelper";
        }


        /// <summary>
        /// Presence is taken from the camera. Initialization refreshes the camera's status, then
        /// initializes its hardware.
        /// </summary>
        public override bool CheckHardwarePresence()
        {
            return m_camera.CheckHardwarePresence();
        }

        public override void InitializeHardware()
        {
            InitializeCamera();
        }

        #endregion Methods


        public override string Id
        {
            get { return name(); }
        }
    }
}
