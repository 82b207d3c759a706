/*
 * Pan axis on a TML drive: the drive moves by the input encoder, while the zero index angle is
 * read from the output encoder. LocateZeroMarkFun forces an index search and stores the output
 * angle in m_ZeroPanIndex. ParkScanner and AbsPositionString then use that value as their
 * reference. MovePanTo loads the position setup for its move and restores the work setup in a
 * finally block.
 */
using System;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Pan on a TML drive: positions from the output encoder, zero index latched by it, the
    /// position and work setups of the drive switched with the positioning mode.
    /// </summary>
    public abstract class FBTmlPanBase : FBTmlMotor, IAzimuthAxis
    {
        public double TimeCorr = 0.6;
        public int GearBox = 1;
        public int RotationAccuracy;
        public bool CompletePass;
        public TmlSetup[] setuppos, setupwork;
        protected IEncoder m_Output;
        /// <summary>
        /// -500 marks that no zero index has been found. Found values lie in [0, 360), so the &gt;
        /// -500 test tells them apart.
        /// </summary>
        private double m_ZeroPanIndex = -500;

        protected FBTmlPanBase(ModuleBase m, IEncoder input, IEncoder output) : base(m, input)
        {
            m_Output = output;
            Tml.RoleName = "Pan";
        }

        public override string Id => "FBTmlPan";
        public IEncoder AzimuthOutputEncoder => m_Output;
        public IEncoder AzimuthInputEncoder => ctr;
        public int InputEncCircle => ctr.EncCircle;
        public int OutputEncCircle => m_Output.EncCircle;
        /// <summary>
        /// Reports the output encoder's circle, unlike the base, which reports the input encoder's.
        /// </summary>
        public override int EncCircle => m_Output.EncCircle;
        public double AzimuthPositioningAccuracy { get; set; } = 0.2;
        public double GetZeroPanIndex() => m_ZeroPanIndex;
        public bool GetZeroPanIndexFound() => m_ZeroPanIndex > -500;
        /// <summary>
        /// Plain speed runs are refused on this axis through NotForAzimuth.
        /// </summary>
        public override void Start(double rps) => NotForAzimuth();

        public override void SetPositioningMode(bool pos)
        {
            var s = pos ? setuppos : setupwork;
            // A null setup array leaves the drive as it is.
            if (s != null) Tml.Setup(s);
        }

        public void SetZeroPositionEx()
        {
            // Output encoder MROT in degrees. For example, 1024 of 4096 counts gives 90.
            m_ZeroPanIndex = MotorCalc.Norm360(m_Output.MROT() * 360.0 / OutputEncCircle);
        }

        public override double LocateZeroMark()
        {
            return LocateZeroMarkFun(false);
        }

        public double LocateZeroMarkFun(bool bret)
        {
            double pos = GetPos();
            // Clearing the flag makes the forced search turn the axis even if an index was seen
            // before.
            m_IndexFound = false;
            // -500 is returned when one turn passes no index.
            if (!FindAxisIndex(true)) return -500;
            SetZeroPositionEx();
            if (bret) MovePanTo(pos);
            return m_ZeroPanIndex;
        }

        public bool MovePanTo(double ang)
        {
            LogAPI("MovePanTo({0})", ang);
            SetPositioningMode(true);
            try
            {
                double d = MotorCalc.ShortAnglePath(ang, GetPos());
                // Moves only when off by at least AzimuthPositioningAccuracy. The result check
                // uses the same bound with strict less-than.
                if (Math.Abs(d) >= AzimuthPositioningAccuracy)
                    MoveBy(d, ReturnSpeed * MaxSpeed, AccelerationRps);
                return Math.Abs(MotorCalc.ShortAnglePath(ang, GetPos())) < AzimuthPositioningAccuracy;
            }
            finally
            {
                SetPositioningMode(false);
            }
        }

        public bool ParkScanner()
        {
            // Searches for the zero index first when none is known, because the parking angle is
            // relative to it.
            if (!GetZeroPanIndexFound() && LocateZeroMarkFun(false) <= -500) return false;
            if (Rotating()) StopWait();
            // The sum may exceed 360, and ShortAnglePath wraps it through Norm360.
            return MovePanTo(m_ZeroPanIndex + ParkingPosition);
        }

        public string AbsPositionString =>
            GetZeroPanIndexFound() ? string.Format("{0:F1}", MotorCalc.Norm360(GetPos() - m_ZeroPanIndex)) : "--.-";

        public void StartAzimuthRelative(double relAngle, double speed, double acc)
        {
            // Loads the work setup, then starts the move without waiting for it.
            SetPositioningMode(false);
            StartMovementRelative(relAngle, speed, acc);
        }

        public bool TryToCompletePass(int timeout)
        {
            // Without CompletePass this returns true at once.
            return !CompletePass || TryToWait(timeout);
        }

        public double GetTimeEstimate(double lseg, double speed)
        {
            // Profile time in seconds plus the fixed TimeCorr margin.
            return MotorCalc.MovementTime(lseg, speed, AccelerationRps) + TimeCorr;
        }
    }
}
