/*
 * Drives the scanner's azimuth (pan) axis through a DSP motor with two encoders: one on the rotor
 * (input) and one on the slip ring (output), whose count is what the axis reports as its position.
 * Hardware start-up creates the encoders and the motor, then runs setup and the index search.
 * DoMovePanTo moves in a closed loop, repeating relative steps until the wrapped angle error is
 * inside the accuracy. The zero-index search rotates one turn while watching the output revolution
 * counter, and SetAzimuthIndex records success. The value -500 marks an unknown zero index
 * throughout.
 */
namespace melvania.sc.Deflection
{
    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.sc.PropUtils;
    using SHDefs = melvania.sc.DspInfo;
    using HWDebugging = melvania.lib.HWEnv.HWDebugging;

    public abstract class FBDspAzimuthBase : FBDspMotor, IAzimuthAxis
    {
        #region IAzimuthAxis members

        public bool     CompletePass         { get; set; }
        public double   ZeroPanIndex         { get; set; }
        public bool     ZeroPanIndexFound    { get; set; }
        /// <summary>
        /// Logging wrapper for the flag, which SetAzimuthIndex sets and a failed LocateZeroMarkF
        /// clears.
        /// </summary>
        public bool     GetZeroPanIndexFound()
        {
            var qz = ZeroPanIndexFound;
            LogAPI("GetZeroPanIndexFound() => {0}", qz);
            return qz;
        }

        public double GetZeroPanIndex()
        {
            var rv = ZeroPanIndex;
            LogAPI("GetZeroPanIndex() => {0}", rv);
            return rv;
        }

        #endregion

        #region protected/public Fields and Constants

        /// <summary>
        /// Seconds added to every GetTimeEstimate result as a fixed overhead.
        /// </summary>
        public double                TimeCorr                = .6;
        /// <summary>
        /// When true, FindIndex's Hall sensor path drives back to the angle it started from after a
        /// search that was not cancelled.
        /// </summary>
        public bool                  ReturnAfterIndexSearch  = true;
        protected double             dPosAcc                 = .2;
        /// <summary>
        /// Divisor applied to ReturnSpeed for slow steps; with 10, a return speed of 0.5 becomes
        /// 0.05.
        /// </summary>
        public double                SpeedScale              = 10;
        /// <summary>
        /// Error in degrees below which DoMovementAzimuth always steps slowly, even on the first
        /// attempt.
        /// </summary>
        public double                FastThreshold           = 5;
        public IEncoder              OutputCtr;
        /// <summary>
        /// Highest loop index in DoMovePanTo, so a move gets at most iNAT + 1 = 6 steps.
        /// </summary>
        private const int            iNAT                    = 5;

        #endregion
        /// <summary>
        /// Starts with no zero index known: ZeroPanIndex holds the -500 sentinel that
        /// LocateZeroMarkF and DoParkScanner also use for failure.
        /// </summary>
        protected FBDspAzimuthBase(ModuleBase m, IEncoder _ctr, IEncoder ctrOutput)
            : base(m, _ctr)
        {
            InitOrder = 50;
            RoleName = "Azimuth";

            OutputCtr = ctrOutput;

            ZeroPanIndexFound = false;
            CompletePass = false;
            ZeroPanIndex = -500.0;
            SpeedFmt = "g6";
        }

        #region File stuff

        public override double ParkingPosition
        {
            get { return ParkingPos; }
        }

        public override bool ParkingPositionSpecified
        {
            get
            {
                return ParkingPosSpec;
            }
        }
        #endregion

        #region student region

        public override void AppendAxisInfo(System.Text.StringBuilder s)
        {
            s.AppendFormat("Speed: {0} Pos: {1} RotSpeed: {2} RotPos: {3}",
                ActualSpeedRps(), EmbPos(), ActualInputSpeedRps(), InputPos());
        }

        public double ActualInputSpeedRps()
        {
            return mot.GetActualInputSpeed();
        }

        // -----------------------------------------------
        // circle in progress or completed
        public bool TryToCompletePass(int timeout)
        {
            // Waits only while a complete pass is flagged; otherwise the result is true at once.
            LogAPI("TryToCompletePass({0})", timeout);
            var b = true;
            if (CompletePass)
            {
                b = TryToWait(timeout);
            }
            LogAPI("TryToCompletePass => {0}", b);
            return b;
        }

        // AZMOUT encoder
        public int OutputEncCircle//slipring encoder positions per revolution
        {
            get { return OutputCtr.EncCircle; }
        }

        public IEncoder AzimuthOutputEncoder
        {
            get { return OutputCtr; }
        }

        public IEncoder AzimuthInputEncoder
        {
            get { return ctr; }
        }

        /// <summary>
        /// Keeps the low 24 bits of the output count, so the angle is never negative, then scales
        /// counts to degrees; with EncCircle 3600, a count of 900 gives 90.0. The value is not
        /// reduced to one turn, so counts past EncCircle give angles above 360.
        /// </summary>
        public override double EmbPos()
        {
            int q = (int)OutputCtr.CurrentPosition & 0xFFFFFF;
            return q * 360.0 / OutputCtr.EncCircle;
        }

        /// <summary>
        /// Position and circle size report the output (slip ring) encoder, not the rotor encoder
        /// held in ctr.
        /// </summary>
        public override int EncoderPos
        {
            get { return (int)OutputCtr.CurrentPosition; }
        }

        public override int EncCircle
        {
            get { return OutputCtr.EncCircle; }
        }

        // AZMINP encoder
        public int InputEncCircle//rotor encoder positions per revolution
        {
            get { return ctr.EncCircle; }
        }

        /// <summary>
        /// Same 24-bit masking and degree scaling as EmbPos, applied to the rotor encoder.
        /// </summary>
        public double InputPos()
        {
            int q = (int)ctr.CurrentPosition & 0xFFFFFF;
            return q * 360.0 / ctr.EncCircle;
        }

        #endregion student region

        public override string Id
        {
            get { return "FBDspAzimuthMotor"; }
        }

        /// <summary>
        /// The order matters. The controller must exist before the encoders are set up, since the
        /// output encoder is bound to the controller's azimuth simulation. The motor must exist
        /// before Setup and InitAxis run. Any failure is logged with its stack trace and rethrown.
        /// </summary>
        public override void DoInitializeHardware()
        {
            try
            {
                if (Contr == null)
                {
                    string s = "Null Dsp Controller during InitHardware for DspAzimuth";
                    melvania.lib.HWEnv.HWEnv.WriteLine(s);
                    throw new System.Exception(s);
                }
                ctr = InitEncoder(ctr, null);
                OutputCtr = InitEncoder(OutputCtr, Contr.AzimuthSim);
                mot = DspAxis.MakeAzimuthWithInput(Contr, GearBox);

                if (mot == null)
                {
                    string s = "Null mot during InitHardware for DspAzimuth";
                    melvania.lib.HWEnv.HWEnv.WriteLine(s);
                    throw new System.Exception(s);
                }

                DumpRegisters("before setup");
                Setup();
                DumpRegisters("after setup");
                InitAxis();
                DumpRegisters("after init axis");
            }
            catch (System.Exception ex)
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("Exception in InitHardware {0} ", ex.Message);
                melvania.lib.HWEnv.HWEnv.WriteErrorLine(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// With a Hall sensor present, or FindIndexOnInit off, initialisation succeeds without
        /// moving. Otherwise a forced index search must succeed, or an ApplicationException is
        /// thrown unless IgnoreInitError is set.
        /// </summary>
        public override void InitAxis()
        {
            bool ok = false;

            if (FindIndexOnInit == true && HallSensorPresent == false)
            {
                if (FindAxisIndex(true))
                {
                    ok = true;
                }
            }
            else
            {
                ok = true;
            }

            if (!ok && !FBDspMotor.IgnoreInitError)
            {
                throw new System.ApplicationException("Motor initalization failed for " + Name);
            }
        }

        public override void LogPosAxis()
        {
            melvania.lib.HWEnv.HWEnv.WriteLine("DSP Azimuth Rotor position: {0:F3}, status: {1}", InputPos(), StatusString(LastStatus));
        }

        /// <summary>
        /// Angle spanned by eight output-encoder counts; with 2880 counts per turn this is 1
        /// degree.
        /// </summary>
        public double LocationShift
        {
            get { return 8 * 360.0 / OutputEncCircle; }
        }

        public double AzimuthPositioningAccuracy
        {
            get { return dPosAcc; }
            set
            {
                LogAPI("AzimuthPositioningAccuracy = {0}", value);
                dPosAcc = value;
            }
        }

        // == implementation ============================================

        public override double GetMinSpeed()
        {
            return MinSpeed;
        }

        public override void Start(double rps)
        {
            NotForAzimuth();
        }

        public override void LogStateInfo()
        {
            // adding this parameter to log
            LogStateInfo(true);
        }

        /// <summary>
        /// Locates without a forced search first and without a return move afterwards.
        /// </summary>
        public override double LocateZeroMark()
        {
            LogAPI("LocateZeroMark()");
            var rv = LocateZeroMarkF(false);
            LogAPI("LocateZeroMark => {0}", rv);
            return rv;
        }

        /// <summary>
        /// Converts the output encoder's MROT count to degrees and folds a negative result up by
        /// one turn; with 3600 counts per turn, -100 counts gives -10 and then 350.
        /// </summary>
        public virtual void SetZeroPositionEx()
        {
            LogAPI("SetZeroPositionEx()");
            var oce = AzimuthOutputEncoder;
            var m = oce.MROT() * 360.0/OutputEncCircle;
            ZeroPanIndex = m;
            if (ZeroPanIndex < 0) ZeroPanIndex += 360;
        }

        #region Add for Cascade 2.1

        /// <summary>
        /// Positioning mode is switched off first, the same state DoMovePanTo restores when it
        /// finishes.
        /// </summary>
        public void StartAzimuthRelative(double relAngle, double _speed, double _acc)
        {
            LogAPI("StartAzimuthRelative({0:F3}, {1:F4} {2:F5})", relAngle, _speed, _acc);
            SetPositioningMode(false);
            StartMovementRelative(relAngle, _speed, _acc);
        }

        // ============================================================

        public bool MovePanTo(double _ang)
        {
            LogAPI("MovePanTo({0:F2})", _ang);
            bool b = DoMovePanTo(_ang);
            LogAPI("MovePanTo => {0}", b);
            return b;
        }

        /// <summary>
        /// All motion is skipped in emulation mode. An index search runs first unless one is
        /// already in progress; this is what lets FindIndex call MovePanTo for its return move
        /// without starting a nested search.
        /// </summary>
        public bool DoMovePanTo(double _ang)
        {
            if (HWDebugging.EmulationMode)
            {
                return true;
            }

            if (m_InAxisIndexSearch == false)
                FindAxisIndex(true);
            PowerUpInit();

            bool q = false;

            double dPosAcc = this.AzimuthPositioningAccuracy;

            int faz = -1;

            double p = this.GetPos();

            // Wraps the difference to the shortest signed turn. Target 350 from position 10 gives
            // 340, and Round(340/360) = 1, so az becomes -20.
            double az = _ang - p;
            az -= System.Math.Round(az / 360) * 360;

            if (System.Math.Abs(az) < dPosAcc)
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("Move Pan To NOOP, position within accuracy");
                return true;
            }

            // Positioning mode stays on for the whole step loop and is switched off again in the
            // finally block, even if a step throws.
            SetPositioningMode(true);

            try
            {
                bool qSlow = false;
                // The first step may run fast; every later correction is slow. After each step the
                // error is recomputed from the new position and wrapped the same way.
                for (faz = 0; faz <= iNAT; faz++)
                {
                    melvania.lib.HWEnv.HWEnv.WriteLine("Move Azimuth from position {0:F3} degrees to position of {1:F3} slow={2}",
                        p, _ang, qSlow);
                    DoMovementAzimuth(az, qSlow);
                    qSlow = true;
                    az = _ang - this.GetPos();
                    az -= System.Math.Round(az / 360) * 360;
                    if (System.Math.Abs(az) < dPosAcc)
                    {
                        q = true;
                        melvania.lib.HWEnv.HWEnv.WriteLine("Achieved the accuracy in {0} steps; error {1:F3} degrees",
                            faz, az);
                        break;
                    }
                }
            }

            finally
            {
                // faz ends at iNAT + 1 when all steps are used; if a step throws, faz and az show
                // where the loop stopped.
                if (!q)
                {
                    melvania.lib.HWEnv.HWEnv.WriteLine("Failure to achieve the accuracy in {0} steps; error {1:F2} degrees",
                        faz, az);
                }
                SetPositioningMode(false);
            }

            return q;
        }

        /// <summary>
        /// Short moves under FastThreshold degrees are always slow, so with the default threshold
        /// of 5 a 3 degree error never runs at full return speed.
        /// </summary>
        public void DoMovementAzimuth(double ang, bool slow)
        {
            double alim = System.Math.Abs(ang);
            if (alim < FastThreshold)
            {
                DoMovementStepAzimuth(ang, true);
                return;
            }
            DoMovementStepAzimuth(ang, slow);
        }

        public void DoMovementStepAzimuth(double ang, bool slowly)
        {

            // Fast steps use ReturnSpeed as it is and slow steps divide it by SpeedScale; both use
            // AccelerationRps.
            double spd = ReturnSpeed;
            if (slowly) spd /= SpeedScale;

            melvania.lib.HWEnv.HWEnv.WriteLine("Movement step: {0:F3} deg, speed {1} {2}",
                ang, SpeedStr(spd), slowly ? "slow" : "fast");
            MoveBy(ang, spd, AccelerationRps);
        }

        /// <summary>
        /// Forces an index search before locating. If that sets m_IndexFound, LocateZeroMarkF skips
        /// its retry loop and goes straight to the one-turn counter watch.
        /// </summary>
        public double LocateZeroMarkFun(bool qret)
        {
            LogAPI("LocateZeroMarkFun({0})", qret);
            FindAxisIndex(true);
            var rv = LocateZeroMarkF(qret);
            LogAPI("LocateZeroMarkFun => {0}", rv);
            return rv;
        }

        /// <summary>
        /// Serialised by locking this instance. m_InAxisIndexSearch stays true for the whole call
        /// and is cleared in finally, even on the early return when the index is already known.
        /// </summary>
        public override bool FindIndex()
        {
            lock (this)
            {
                try
                {
                    m_InAxisIndexSearch = true;
                    if (m_IndexFound)
                    {
                        return true;
                    }

                    // Axis index search for Azimuth Motor and with Hall Sensor
                    if (!HallSensorPresent)
                    {
                        // Without a Hall sensor, the rotor index search decides the result and, on
                        // success, marks the zero index found.
                        bool _rv = FindROTIND();
                        if (_rv)
                        {
                            SetAzimuthIndex();
                        }
                        return _rv;
                    }
                    // With a Hall sensor, the output encoder's revolution counter is watched over
                    // one turn, and the starting angle is kept for the return move.
                    AzimuthOutputEncoder.SetIDXH(false);
                    var q_old = AzimuthOutputEncoder.NRevol();
                    double pos = GetPos();
                    bool _cancelled;
                    int _new = LookForIndexOrStop(q_old, out _cancelled);
                    // The DSP's INDEX1 status bit is a second check: the index is enabled only if
                    // the counter changed and the bit is set, and mismatches are logged.
                    bool q_idx = ((GetStatus() & SHDefs.ST.INDEX1) != 0);
                    if (_new != q_old)
                    {
                        if (q_idx)
                        {
                            EnableIndex();
                        }
                        else
                        {
                            melvania.lib.HWEnv.HWEnv.WriteLine
                            (
                                "***DSP {0}: NRot changed from {1} to {2}, but DSP not detected index",
                                RoleName, q_old, _new
                            );
                        }
                    }
                    else
                    {
                        melvania.lib.HWEnv.HWEnv.WriteLine
                        (
                            "***DSP {0}: NRot not changed ({1}), DSP{2} detected index",
                            RoleName, _new, q_idx ? "" : " not"
                        );
                    }
                    // The return move runs while m_InAxisIndexSearch is still true, so DoMovePanTo
                    // does not start another search.
                    if (!_cancelled && this.ReturnAfterIndexSearch)
                    {
                        this.mot.SetSpeed(this.ReturnSpeed * MaxSpeed);
                        this.MovePanTo(pos);
                    }
                    // The result comes from ZeroPanIndexFound, which LookForIndexOrStop sets
                    // through SetAzimuthIndex when the counter changes, not from the status bit.
                    return ZeroPanIndexFound;
                }
                finally
                {
                    m_InAxisIndexSearch = false;
                }
            }
        }

        /// <summary>
        /// Returns ZeroPanIndex on success and -500 on failure or cancellation. The finally block
        /// runs on every exit, including the early return after a successful retry. So when qret is
        /// set, the axis goes back to its starting angle unless the search was cancelled.
        /// </summary>
        public double LocateZeroMarkF(bool qret)
        {
            double emb0 = GetPos();
            double a = -emb0 - ParkingPosition;
            a -= System.Math.Round(a / 360) * 360;

            melvania.lib.HWEnv.HWEnv.WriteLine("DSP Azimuth: Start Locating Index");

            PowerUpInit();
            bool q = false;

            bool _cancelled = false;
            double pos = this.GetPos();
            try
            {
                int q_old = AzimuthOutputEncoder.NRevol();
                AzimuthOutputEncoder.SetIDXH(false);

                if (m_IndexFound == false && HallSensorPresent == false)
                {
                    bool _found = false;
                    // k takes the values 1 and 2, giving two forced search attempts.
                    for (int k = 1; k < 3; k++)
                    {
                        _found = FindAxisIndex(true);
                        if (_found)
                        {
                            q = true;
                            return ZeroPanIndex;
                        }
                        melvania.lib.HWEnv.HWEnv.WriteErrorLine("Failed to find azimuth index on attempt {0}", k);
                    }
                    melvania.lib.HWEnv.HWEnv.WriteErrorLine("Failed to find azimuth index ");
                }

                // Reached when the index was already known, a Hall sensor is present, or both
                // attempts failed. A counter change during one turn counts as success.
                int q_new = LookForIndexOrStop(q_old, out _cancelled);
                if (_cancelled)
                {
                    //no need for additional movement
                    return -500;
                }

                if (q_new == q_old) //no movement!
                {
                    melvania.lib.HWEnv.HWEnv.WriteLine("DSP Azimuth: failed to LocateZeroMark (index counter {0})", q_new);
                }
                else
                {
                    q = true;
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and swallowed. q stays false unless it was already set, so
                // the method then reports -500.
                melvania.lib.Gen.LogWin.TraceError(e);
            }
            finally
            {
                AzimuthOutputEncoder.SetIDXH(false);
                if (!_cancelled)
                {
                    if (qret)
                    {
                        //restore...					
                        this.mot.SetSpeed(this.ReturnSpeed * MaxSpeed);
                        this.MovePanTo(pos);
                    }
                }
            }

            if (q == false)
            {
                // Clearing the flag makes DoParkScanner search again on its next call.
                ZeroPanIndexFound = false;
                return -500.0;
            }
            return ZeroPanIndex;
        }

        /// <summary>
        /// Lets the spherical deflection system update its pan zero index, if the current
        /// deflection system is one, then marks both found flags.
        /// </summary>
        private void SetAzimuthIndex()
        {
            var dss = melvania.sc.SurphBridge.Scan.Modules.DeflectionSystem() as IDeflectionSpherical;
            if (dss != null)
                dss.UpdatePanZeroIndex();

            ZeroPanIndexFound = true;
            m_IndexFound = true;
        }


        /// <summary>
        /// Starts a 360 degree relative move and polls the output revolution counter until it
        /// changes, the move completes, the wait is cancelled or the time runs out. The caller
        /// judges success by comparing the returned counter with n_old.
        /// </summary>
        protected int LookForIndexOrStop(int n_old, out bool _cancelled)
        {
            int n_new = n_old;
            _cancelled = false;
            double tmotor = StartMovementRelative(360, ReturnSpeed * MaxSpeed, Acceleration);
            Sleep(250);
            try
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("DSP Azimuth: looking for index. Old counter: {0}", n_old);

                // The cast truncates before scaling: tmotor 4.5 gives (int)4.95 = 4, so 400
                // polling rounds.
                int iTotalWait = (int)(tmotor * 1.1) * 100; /*msec * 10*/
                for (int k = 0; k < iTotalWait; k++)
                {
                    //get index1,
                    n_new = AzimuthOutputEncoder.NRevol(); //get indexes

                    _cancelled = TrySleep(10 /*10 = 100 ms*/ );
                    if (_cancelled)
                    {
                        this.Stop();
                        return n_new;
                    }

                    bool q = !this.MovementCompleted();

                    n_new = AzimuthOutputEncoder.NRevol(); //get indexes

                    if (!q)/*movement is completed*/
                    {
                        melvania.lib.HWEnv.HWEnv.WriteLine("DSP Azimuth: looking for index. Stopped. new counter {0}", n_new);
                        return n_new;
                    }

                    // A changed counter means the index was passed. The motor is stopped and the
                    // zero index is marked found before the move is forced complete.
                    if (n_new != n_old)
                    {
                        EnableIndex();
                        Stop();

                        SetAzimuthIndex();

                        melvania.lib.HWEnv.HWEnv.WriteLine(
                            "DSP Azimuth: looking for index. Index found. New counter {0}, rotating: {1}", n_new, q);
                        ForceMovementCompletion();
                        return n_new;
                    }
                } //end for
                melvania.lib.HWEnv.HWEnv.WriteErrorLine("movement completion time-out while looking for index");
            }//end try
            catch (System.Exception e)
            {
                // An exception ends the polling with a logged error, and the last counter read is
                // returned.
                melvania.lib.HWEnv.HWEnv.WriteErrorLine("exception while looking for index: {0}", e.Message);
            }
            return n_new;
        }

        private void FastRelMove(double rpos)
        {
            double _speed = ReturnSpeed * MaxSpeed;
            double _tfunc = StartMovementRelative(rpos, _speed, AccelerationRps);
            CompleteMovement(_tfunc);
        }

        /// <summary>
        /// Returns at once when the index is already known. Without FindIndexOnInit or force, it
        /// reports success without searching.
        /// </summary>
        public override bool FindAxisIndex(bool force)
        {
            if (m_IndexFound)
            {
                return true;
            }
            try
            {
                if (m_InAxisIndexSearch)
                {
                    melvania.lib.HWEnv.HWEnv.WriteLine("***** Recursive index search");
                    melvania.lib.HWEnv.HWEnv.WriteLine("{0}", new System.Diagnostics.StackTrace(true));
                }
                m_InAxisIndexSearch = true;

                bool ok = false;
                if (FindIndexOnInit || force)
                {
                    if (FindIndex())
                    {
                        m_IndexFound = true;
                        ok = true;
                    }
                }
                else
                {
                    ok = true;
                }

                return ok;
            }
            finally
            {
                m_InAxisIndexSearch = false;
            }
        }

        public bool ParkScanner()
        {
            LogAPI("ParkScanner()");
            var rv = DoParkScanner();
            LogAPI("ParkScanner => {0}", rv);
            return rv;
        }

        public bool DoParkScanner()
        {
            // A known zero index is needed; if there is none, one is located without a return
            // move. A result of -500 or less means failure, and the axis is not moved.
            if (ZeroPanIndexFound == false)
            {
                double x = LocateZeroMarkF(false);
                if (x <= -500)
                {
                    melvania.lib.Gen.Env.WriteLine("Failed to locate zero mark - can not park");
                    melvania.lib.HWEnv.HWEnv.WriteErrorLine("Failed to locate zero mark - can not park");
                    return false;
                }
            }
            // The park angle is measured from the zero index. A running axis is stopped before its
            // position is read.
            double parkpos = ZeroPanIndex + ParkingPosition;
            if (this.Rotating())
            {
                this.StopWait();
            }
            double pos = this.GetPos();
            melvania.lib.HWEnv.HWEnv.WriteLine("Parking requested. Emb {0:F3}, User: {1:F3}",
                pos, pos - 360.0 * System.Math.Floor(pos / 360.0));

            // parkpos in range -180..180
            parkpos -= (System.Math.Round(parkpos / 360) * 360);

            // Example: zero index 300 and parking position 100 give 400, which the wrap turns into
            // 40 before the closed-loop move.
            return DoMovePanTo(parkpos);
        }

        /// <summary>
        /// Returns the position of the azimuth or a placeholder string if zero index has not been determined.
        /// <remarks>The position is expressed in the user-defined coordinate system.
        /// <example>
        /// Sample output: "101.9", "288.4", etc.
        /// </example>
        /// </remarks>
        /// </summary>
        public string AbsPositionString
        {
            get
            {
                var s = "--.-";
                if (ZeroPanIndexFound)
                {
                    // Offsets the position by the zero index and wraps it with Floor into the
                    // range 0 to 360. Position 10 with zero index 350 gives -340, and
                    // Floor(-340/360) = -1, so the result is 20.0.
                    double pos = GetPos() - ZeroPanIndex;
                    pos -= System.Math.Floor(pos / 360.0) * 360.0;
                    s = string.Format("{0:F1}", pos);
                }
                LogAPI("AbsPositionString: {0}", s);
                return s;
            }
        }

        public override double stopSpeedLimit
        {
            get
            {
                return 1.0E-4;
            }
        }

        #endregion

        /// <summary>
        /// lseg is in degrees, speed in revolutions per second and AccelerationRps in revolutions
        /// per second squared; the result is in seconds.
        /// </summary>
        public double GetTimeEstimate(double lseg, double speed)
        {
            LogAPI("GetTimeEstimate({0}, {1})", lseg, speed);

            double acclPan = AccelerationRps;
            double dlt = this.TimeCorr;

            melvania.lib.HWEnv.HWEnv.WriteLine(
                "Pan: speed={0} rps ({1:g6} degrees/s), acceleration={2} rps/s2 ({3:g6} degrees/s2)",
                SpeedStr(speed), speed * 360.0, SpeedStr(acclPan), acclPan * 360.0
                );

            double dtA = speed / acclPan; 	//acceleration time to max speed
            double tRot = lseg / (speed * 360.0);
            // A long move costs its travel time plus one ramp time; a short one uses the
            // triangular profile 2*sqrt(turns/acceleration). At speed 0.5 and acceleration 0.25,
            // dtA = 2: 360 degrees gives 2 + 2 = 4 seconds, and 36 degrees gives 2*sqrt(0.4),
            // about 1.26. TimeCorr is added to both.
            if (tRot >= dtA)
            {
                tRot += dtA;
            }
            else
            {
                tRot = 2 * System.Math.Sqrt(lseg / 360.0 / acclPan);
            }
            tRot += dlt;
            melvania.lib.HWEnv.HWEnv.WriteLine("Pan: angle={0:f3} deg, est.time={1:f2} sec", lseg, tRot);
            LogAPI("GetTimeEstimate => {0}", tRot);
            return tRot;
        }
    }
}
