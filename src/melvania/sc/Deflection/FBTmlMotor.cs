/*
 * Drives one axis through an ITmlController. InitializeHardware opens, syncs, resets and sets up
 * the drive, then initializes the encoder, then may search for the index. Runs and moves load
 * acceleration and speed registers, select a mode and commit with Upd. Moves also load a count
 * target. Completion is judged either from the drive's motion-complete status bit or from the
 * read-back speed dropping under stopSpeedLimit. m_IndexFound is shared with subclasses, which can
 * clear it to force a new index search.
 */
using System;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Motor axis on a TML drive: speed mode for runs, position mode for moves, position, speed and
    /// state read back from the drive (APOS in TmlCircle counts per turn, speeds via VelocityFactor).
    /// </summary>
    public abstract class FBTmlMotor : FBMotorAxis
    {
        /// <summary>
        /// Bit masks on the drive's low (SRL) and high (SRH) status words. Bit 15 means axis on in
        /// SRL but fault in SRH.
        /// </summary>
        protected const int SrlMotionComplete = 1 << 10, SrlAxisOn = 1 << 15, SrhFault = 1 << 15;

        public ITmlController Tml;
        public int ResetTime;
        public bool UseMotionStatus;
        public double TargetingSpeed, ReturnSpeed;
        public TmlSetup[] setup;
        protected IEncoder ctr;
        protected bool m_IndexFound;

        protected FBTmlMotor(ModuleBase m, IEncoder enc) : base(m)
        {
            ctr = enc;
            Tml = new TmlController();
        }

        public override IEncoder Encoder => ctr;
        public override int EncCircle => ctr.EncCircle;
        public override bool Blocked => Tml.Blocked;

        public override void InitializeHardware()
        {
            Tml.EmulationMode = HWDebugging.EmulationMode;
            Tml.DetailedLog = DetailedLog;
            Tml.Open();
            // A failed Sync aborts initialization before any reset and names the axis in the
            // exception.
            if (!Tml.Sync()) throw new ApplicationException("TML drive not answering: " + Name);
            // Same Reset, ResetTime pause and FaultR sequence as Reset() uses.
            Tml.Reset();
            Sleep(ResetTime);
            Tml.FaultR();
            // A null setup skips loading drive parameters.
            if (setup != null) Tml.Setup(setup);
            ctr.InitializeHardware();
            // Not forced: the search runs only when FindIndexOnInit is set and no index has been
            // found yet.
            FindAxisIndex(false);
        }

        /// <summary>
        /// Degrees to drive counts at TmlCircle counts per turn. For example, with TmlCircle 4000,
        /// 90 degrees gives 1000 counts, rounded before the int cast.
        /// </summary>
        protected int ToCounts(double deg) => (int)Math.Round(deg / 360 * ctr.TmlCircle);

        public override MotorState GetState()
        {
            // Checks run in priority order: blocked, then the SRH fault bit, then axis off in SRL,
            // and only then does speed decide between running and idle.
            if (Blocked) return MotorState.Blocked;
            if ((Tml.SRH & SrhFault) != 0) return MotorState.Failed;
            if ((Tml.SRL & SrlAxisOn) == 0) return MotorState.Off;
            return Rotating() ? MotorState.Running : MotorState.DoneIdle;
        }

        /// <summary>
        /// With UseMotionStatus, SRL bit 10 decides. Otherwise completion means the speed is under
        /// stopSpeedLimit.
        /// </summary>
        public override bool MovementCompleted() => UseMotionStatus ? (Tml.SRL & SrlMotionComplete) != 0 : !Rotating();
        public override bool Rotating() => Math.Abs(ActualSpeedRps()) > stopSpeedLimit;
        public override bool InMovement() => !MovementCompleted();
        /// <summary>
        /// ASPD is in drive units. Dividing by VelocityFactor gives rps, the inverse of the scaling
        /// used when loading CSPD and CACC.
        /// </summary>
        public override double ActualSpeedRps() => Tml.ASPD / Tml.VelocityFactor;
        /// <summary>
        /// APOS is converted from counts to degrees and wrapped into [0, 360), so whole turns are
        /// not kept.
        /// </summary>
        public override double GetPos() => MotorCalc.Norm360(Tml.APOS * 360.0 / ctr.TmlCircle);
        public override int EncoderPos => (int)ctr.CurrentPosition;
        public override void ZeroCounter() => ctr.ZeroCounter();
        public override void SetZeroPosition() => ctr.ZeroCounter2();
        public override void SetZeroPosition(double pos) => LogAPI("SetZeroPosition({0})", pos);
        public override double LocateZeroMark() => 0;
        public override double GetReturnSpeed() => ReturnSpeed;
        public override double GetTargetingSpeed() => TargetingSpeed;
        public override void SetPositioningMode(bool pos) { }
        public override string name() => Id;

        public override void Reset()
        {
            Tml.Reset();
            Sleep(ResetTime);
            Tml.FaultR();
        }

        public override void PowerUpInit()
        {
            // Any block is cleared first so AxisOn can take effect.
            if (Tml.Blocked) Tml.Unblock();
            Tml.AxisOn();
        }

        public override void PowerUp() => PowerUpInit();
        public override void PowerDown() => Tml.AxisOff();
        public override void Stop() => Tml.Stp();

        public override void EmergencyStop()
        {
            Tml.EmergencyStop();
            // The drive stops first, then the base class's emergency handling runs.
            base.EmergencyStop();
        }

        public override bool SpeedUp(double rps) => SpeedUp(rps, AccelerationRps);

        public override bool SpeedUp(double rps, double acc)
        {
            LogAPI("SpeedUp({0}, {1})", rps, acc);
            Tml.CACC = acc * Tml.VelocityFactor;
            Tml.CSPD = rps * Tml.VelocityFactor;
            Tml.ModeSp1();
            // The registers are loaded in drive units and speed mode is selected before Upd
            // commits them.
            Tml.Upd();
            // The timeout is 1.5 times the ramp time in ms plus 1000. For example, 0 to 2 rps at 4
            // rps² gives 750 + 1000 = 1750 ms. If TryToWait returns false, the call still succeeds
            // when the speed is within 1% of the target.
            return TryToWait((int)(Math.Abs(rps - ActualSpeedRps()) / acc * 1500) + 1000) || Math.Abs(ActualSpeedRps() - rps) <= 0.01 * Math.Abs(rps);
        }

        public override double StartMovementRelative(double rpos, double rps, double acc)
        {
            double speed = LimitedSpeedRps(rps);
            // For example, a non-positive acc with speed 1 rps and rpos 90 becomes 1 * 1 * 360 /
            // 90 = 4 rps².
            acc = MotorCalc.LimitAcceleration(speed, acc, rpos);
            Tml.CACC = acc * Tml.VelocityFactor;
            Tml.CSPD = speed * Tml.VelocityFactor;
            // CPOS takes the relative distance in counts. Target, position mode and Cpr are all
            // set before the final Upd.
            Tml.CPOS = ToCounts(rpos);
            Tml.ModePp1();
            Tml.Cpr();
            Tml.Upd();
            // Returns the planned profile time in seconds, which callers scale into wait timeouts.
            return MotorCalc.MovementTime(rpos, speed, acc);
        }

        public override void MoveBy(double rpos, double rps, double acc)
        {
            double t = StartMovementRelative(rpos, rps, acc);
            // Waits 1.5 times the planned time plus 1 s. An unfinished move is only logged, so
            // callers must check the position themselves.
            if (!TryToWait((int)(t * 1500) + 1000)) HWEnv.WriteLine("TML {0}: movement by {1:F3} not completed", Name, rpos);
        }

        public override bool WaitAxisReady() => TryToWait(10000);

        public override void ForceMovementCompletion()
        {
            if (!InMovement()) return;
            // Stop time estimate in seconds: for example, 3 rps at 6 rps² gives 0.5 * 1.5 + 1 =
            // 1.75 s, waited as 1750 ms.
            double t = Math.Abs(ActualSpeedRps()) / AccelerationRps * 1.5 + 1;
            Stop();
            TryToWait((int)(t * 1000));
        }

        /// <summary>
        /// Turns once at the targeting speed until the encoder counts an index passage.
        /// </summary>
        public override bool FindAxisIndex(bool force)
        {
            // Returns true without moving when the index is already known, or when neither force
            // nor FindIndexOnInit asks for a search.
            if (m_IndexFound || !(force || FindIndexOnInit)) return true;
            // Baseline revolution count: a change in it marks an index passage.
            int n = ctr.NRevol();
            StartMovementRelative(360, TargetingSpeed * MaxSpeed, AccelerationRps);
            // Polls every 10 ms and ends on an index passage, on completion of the one-turn move,
            // or when TrySleep returns true.
            while (ctr.NRevol() == n && !MovementCompleted())
                if (TrySleep(10)) break;
            m_IndexFound = ctr.NRevol() != n;
            // Stops whatever is left of the turn once the loop ends.
            ForceMovementCompletion();
            return m_IndexFound;
        }
    }
}
