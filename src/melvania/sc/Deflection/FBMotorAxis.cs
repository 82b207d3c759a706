/*
 * Abstract base for motor axes. Derived classes supply the motor operations, and this class adds
 * speed limits, acceleration, parking data and the interface members that forward to them. Waiting
 * is cooperative: TryToWait polls MovementCompleted every 10 ms through TrySleep. Cancel, also
 * reached through EmergencyStop and MotorCancel, sets a flag that makes such waits return false
 * until ResetCancel clears it.
 */
using System;
using System.Threading;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Base of the motor axes: speed limits, acceleration, parking, cancellation of waits, and the
    /// IMotorAxis/IAzimuthAxis members that only forward to the axis' own operations.
    /// </summary>
    public abstract class FBMotorAxis : ModuleFunctionalBlock, IMotorAxis
    {
        public double MaxSpeed;
        protected double m_MinSpeed;
        public double SafeMirrorSpeed;
        public double ParkingPos;
        public bool ParkingPosSpec;
        public double defSpeed;
        /// <summary>
        /// Cancel can set this from any thread, and volatile lets a waiting loop see it. The flag
        /// stays set until ResetCancel, so every later TryToWait or TrySleep fails at once.
        /// </summary>
        private volatile bool m_Cancel;

        protected FBMotorAxis(ModuleBase m) : base(m)
        {
        }

        public abstract IEncoder Encoder { get; }
        public abstract int EncCircle { get; }
        public abstract MotorState GetState();
        public abstract bool MovementCompleted();
        public abstract bool Rotating();
        public abstract void Reset();
        public abstract void MoveBy(double rpos, double rps, double acc);
        public abstract double StartMovementRelative(double rpos, double rps, double acc);
        public abstract bool WaitAxisReady();
        public abstract void ForceMovementCompletion();
        public abstract bool InMovement();
        public abstract void PowerDown();
        public abstract void PowerUp();
        public abstract void Stop();
        public abstract double LocateZeroMark();
        public abstract void SetZeroPosition(double pos);
        public abstract void SetZeroPosition();
        public abstract double GetPos();
        public abstract double ActualSpeedRps();
        public abstract void SetPositioningMode(bool pos);
        public abstract int EncoderPos { get; }
        public abstract void ZeroCounter();
        public abstract double GetReturnSpeed();
        public abstract double GetTargetingSpeed();
        public abstract bool SpeedUp(double rps);
        public abstract bool SpeedUp(double rps, double acc);
        public abstract bool FindAxisIndex(bool force);

        public virtual void EmergencyStop()
        {
            // The base version only raises the cancel flag to end waits. It sends nothing to the
            // motor.
            Cancel();
        }

        public virtual double GetMinSpeed()
        {
            return m_MinSpeed;
        }

        public virtual double MinSpeed
        {
            get { return m_MinSpeed; }
            set { m_MinSpeed = value; }
        }

        public virtual double stopSpeedLimit
        {
            get { return 0; }
        }

        /// <summary>
        /// The speed is a fraction of MaxSpeed.
        /// </summary>
        public virtual void ChangeSpeed(double speed)
        {
            // This speed does not pass through LimitedSpeedRps, so MinSpeed is not applied.
            // Example: 0.5 with MaxSpeed 20 requests 10 rps.
            SpeedUp(speed * MaxSpeed, AccelerationRps);
        }

        public virtual void Start(double speed)
        {
            // The speed is in rps and is clamped to the axis limits.
            SpeedUp(LimitedSpeedRps(speed), AccelerationRps);
        }

        public virtual double ParkingPosition
        {
            get { return ParkingPos; }
        }

        public virtual bool ParkingPositionSpecified
        {
            get { return ParkingPosSpec; }
        }

        public virtual bool Blocked
        {
            get { return false; }
        }

        public virtual void PowerUpInit()
        {
        }

        public string Name
        {
            get { return name(); }
        }

        public bool DetailedLog { get; set; }
        public double Acceleration { get; protected set; }
        public double AccelerationRps { get; protected set; }
        public bool FindIndexOnInit { get; set; }

        public void SetDefaultAcceleration(double acc)
        {
            Acceleration = acc;
            // Both properties get the same value here. Their setters are protected, so only
            // derived classes can set them apart.
            AccelerationRps = acc;
        }

        public double LimitedSpeedRps(double rps)
        {
            // Clamps to [min, MaxSpeed]. If min exceeds MaxSpeed, min wins because Math.Max is
            // applied last. Example: with min 0.1 and MaxSpeed 10, 12 gives 10 and 0.05 gives 0.1.
            return Math.Max(GetMinSpeed(), Math.Min(MaxSpeed, rps));
        }

        public double GetMinimumSpeed() { return GetMinSpeed(); }
        public double GetMaximumSpeed() { return MaxSpeed; }
        public double GetActualSpeedRps() { return ActualSpeedRps(); }
        public double GetPosition() { return GetPos(); }
        public double GetParkingPosition() { return ParkingPosition; }
        public bool GetParkingPositionSpecified() { return ParkingPositionSpecified; }
        public bool MovementInProgress() { return InMovement(); }
        public bool IsRotating() { return Rotating(); }

        public void MoveRelative(double rpos, double rps, double acc)
        {
            LogAPI("MoveRelative({0}, {1}, {2})", rpos, rps, acc);
            MoveBy(rpos, rps, acc);
        }

        public void Cancel() { m_Cancel = true; }
        public void ResetCancel() { m_Cancel = false; }
        public void MotorCancel() { Cancel(); }
        public void MotorResetCancel() { ResetCancel(); }

        /// <summary>
        /// Stops and waits for standstill as long as stopping at the axis acceleration takes.
        /// </summary>
        public void StopWait()
        {
            LogAPI("StopWait()");
            // The speed is read before Stop. The wait is the time to decelerate at
            // AccelerationRps, plus a 50% margin and 1 s. Example: 6 rps at 2 rps2 gives 5.5 s.
            double t = Math.Abs(ActualSpeedRps()) / AccelerationRps * 1.5 + 1;
            Stop();
            // A timeout or cancel is only logged and is not reported to the caller.
            if (!TryToWait((int)(t * 1000)))
                HWEnv.WriteLine("{0}: not stopped after {1:F1}s", Name, t);
        }

        /// <summary>
        /// Waits up to ms milliseconds for the movement to complete; false on timeout or cancel.
        /// </summary>
        public bool TryToWait(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // Completion is checked before the deadline and the cancel flag, so an axis already
            // finished returns true even when cancelled or when ms is 0.
            while (!MovementCompleted())
                if (DateTime.Now > end || TrySleep(10)) return false;
            return true;
        }

        public void NotForAzimuth()
        {
            throw new NotSupportedException(Name + ": not supported by an azimuth axis");
        }

        public void LogAPI(string fmt, params object[] args)
        {
            // The message is formatted only when DetailedLog is on.
            if (DetailedLog) HWEnv.WriteLine(Name + " API: " + string.Format(fmt, args));
        }

        /// <summary>
        /// Sleeps ms milliseconds; true when the axis was cancelled.
        /// </summary>
        public bool TrySleep(int ms)
        {
            // The flag is checked before and after sleeping, so a cancel during the sleep is
            // caught by this same call.
            if (m_Cancel) return true;
            Thread.Sleep(ms);
            return m_Cancel;
        }

        public void Sleep(int ms)
        {
            // Unlike TrySleep, this ignores the cancel flag.
            Thread.Sleep(ms);
        }
    }
}
