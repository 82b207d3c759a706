/*
 * Defines a DSP-driven mirror axis on top of FBDspMotor, plus an interface for an axis's
 * hall-emulation settings. Hardware setup builds the encoder and the DSP mirror axis, dumps
 * registers before and after Setup, and then runs InitAxis. MirrorDown parks the mirror: it stops
 * any movement, measures the short angular path to ParkingPos, and makes at most one corrective
 * MoveBy. MoveBy and the MinSpeed setter both depend on SafeMirrorSpeed as a speed floor.
 * FBDspMirrorSIGNUM fixes the parking position at 0 and takes EncCircle from its encoder.
 */
using System;
using melvania.lib.Interfaces;
using melvania.sc.FbBase;
using melvania.sc.FBScan;
using melvania.sc.DspInfo;
using System.Text;
using melvania.sc.HWCore;
using melvania.lib.HWEnv;
using melvania.sc.ScanLib;


namespace melvania.sc.Deflection
{
    #region Hall emulation axes

    public interface IAxisHallEmulation
    {
        uint HEOFFSET { get; set; }
        ushort SSEL { get; set; }
        ushort ISTEP { get; set; }
        RegisterHESTEP.HallPhase HALL { get; set; }
        SingleBit HEFORCE { get; set; }
    }

    #endregion // Hall emulation axes

    public abstract class FBDspMirrorBase : FBDspMotor, IMirrorAxis, IMotorAxis
    {
        public const double PermittedRelativeSpeedError = 0.03; // 3%
        /// <summary>
        /// Logs every read, then reports the bMirrorDown flag.
        /// </summary>
        public bool MirrorDownEnabled { get { var res = bMirrorDown; LogAPI("MirrorDownEnabled: {0}", res); return res; } }
        public bool bMirrorDown = true;
        /// <summary>
        /// Largest absolute path, in degrees, still counted as parked. For example, a path of 7.5
        /// passes as parked, while a path of 12 triggers a corrective move.
        /// </summary>
        public double MirrorDownTolerance = 10.0;

        /// <summary>
        /// Returns false at once, without moving, when parking is disabled. If an exception is
        /// thrown, it is logged and the method returns whatever result held at that moment.
        /// </summary>
        public bool MirrorDown()
        {
            LogAPI("MirrorDown()");
            if (!bMirrorDown)
            {
                LogAPI("MirrorDown => false");
                return false;
            }
            bool result = false;

            var zpos = ParkingPos;
            // The catch block prints this value, so it shows 0 if the failure came before the
            // targeting speed was read.
            var speed = 0.0; // trick to see speed if cought
            try
            {
                #region CALM_DOWN_IF_MOVING
                // A wait timeout or an error in the last status aborts with false, before any
                // position is read.
                if (InMovement())
                    ForceMovementCompletion();
                if (!TryWaitFor(StatusStop, 20.0, LastStatusInfo))
                {
                    LogAPI("MirrorDown => false");
                    return false;
                }
                if (ProcessError(LastStatus, "waiting for stop"))
                {
                    LogAPI("MirrorDown => false");
                    return false;
                }
                #endregion // CALM_DOWN_IF_MOVING
                var ppos = EmbPos();
                // The signed offset serves twice: its magnitude is the tolerance test, and its
                // value is the relative distance to move.
                var i = MotorCalc.ShortAnglePath(zpos, ppos);

                result = Math.Abs(i) <= MirrorDownTolerance;
                speed = TargetingSpeedRps;
                if (!result)
                {
                    HWEnv.WriteLine("DSP Mirror down info: Z (parking) pos = {0:f4}, Cur pos {1:f4}, Moving by {2:f4}", zpos, ppos, i);
                    // Only one corrective move is made. The position is read and tested again
                    // afterwards, so a move that stops short still yields false.
                    MoveBy(i, speed, AccelerationRps);
                    ppos = EmbPos();
                    i = MotorCalc.ShortAnglePath(zpos, ppos);
                    result = Math.Abs(i) <= MirrorDownTolerance;
                }
                HWEnv.WriteLine("DSP Mirror down info: Z (parking) pos = {0:f4}, Res pos {1:f4}, Pos error {2:f4} deg", zpos, ppos, i);
            }
            catch (Exception e)
            {
                HWEnv.WriteLine("Exception inside MirrorDown with Speed: {0}", SpeedStr(speed));
                HWEnv.WriteLine("Exception {0}", e);
            }
            LogAPI("MirrorDown => {0}", result);
            return result;
        }
        
        public FBDspMirrorBase(ModuleBase m, IEncoder _ctr)
            : base(m, _ctr)
        {
            InitOrder = 60;
            RoleName = "Mirror";
            SpeedFmt = "g2";
        }

        override public void AppendAxisInfo(StringBuilder s)
        {
            s.AppendFormat("Speed: {0} Pos: {1}", ActualSpeedRps(), EmbPos());
        }

        override public void DoInitializeHardware()
        {
            // Each null check logs the error before throwing, and either throw stops
            // initialization before Setup.
            ctr = InitEncoder(ctr, null); // created automatically
            if (Contr == null)
            {
                string serr = "Null controller in Azimuth HardwareInitialize";
                HWEnv.WriteErrorLine(serr);
                throw new Exception(serr);
            }
            mot = DspAxis.MakeMirror(Contr);
            if (mot == null)
            {
                string serr = "Null motorAxis in Azimuth HardwareInitialize";
                HWEnv.WriteErrorLine(serr);
                throw new Exception(serr);
            }
#region DUMP_AFTER_SETUP
            DumpRegisters("before setup");
            Setup();
            DumpRegisters("after setup");
#endregion // DUMP_AFTER_SETUP
            InitAxis();
            DumpRegisters("after init axis");
        }

        /// <summary>
        /// The index search runs only when FindIndexOnInit is set and no hall sensor is present;
        /// otherwise the axis counts as initialized. A failure throws unless IgnoreInitError is
        /// set. PHASE4 is written only when PhaseOffset is zero or greater.
        /// </summary>
        public override void InitAxis()
        {
            bool res = false;

            if (FindIndexOnInit && !HallSensorPresent)
            {
                if (FindAxisIndex(true)) res = true;
            }
            else
            {
                res = true;
            }

            if (!res && !FBDspMotor.IgnoreInitError) throw new ApplicationException("Motor initalization failed for " + Name);

            // Phase4 is not always depends on Axis Hall Sensor Phase
            if (PhaseOffset >= 0)
                mot.Wreg(RM.PHASE4, PhaseOffset);
        }

        public override void LogPosAxis()
        {
            HWEnv.WriteLine("DSP Mirror position: {0:F3}, status: {1}", EmbPos(), StatusString(LastStatus));
        }

        /// <summary>
        /// Every start repeats the index search and ignores its result. The requested speed then
        /// passes through LimitedSpeedRps.
        /// </summary>
        public override void Start(double speed)
        {
            // MASTER!!!
            FindAxisIndex(true);
            DspStart(LimitedSpeedRps(speed), AccelerationRps);
            LogStateInfo();
        }

        #region InterfaceOverrides

        public override string Id { get { return "FBMirrorMotor"; } }

        /// <summary>
        /// Both the getter and the setter enforce SafeMirrorSpeed as a floor. For example, setting
        /// 0.005 when SafeMirrorSpeed is 0.05 stores 0.05.
        /// </summary>
        public override double GetMinSpeed()
        {
            return m_MinSpeed > SafeMirrorSpeed ? m_MinSpeed : SafeMirrorSpeed;
        }
        public override double MinSpeed
        {
            get
            {
                return m_MinSpeed;
            }
            set
            {
                m_MinSpeed = value > SafeMirrorSpeed ? value : SafeMirrorSpeed;
            }
        }

        public override double stopSpeedLimit { get { return 0.1; } }

        public override void LogStateInfo()
        {
            LogStateInfo(false);
        }

        /// <summary>
        /// Takes a fraction of MaxSpeed, so 0.5 with a MaxSpeed of 10 requests 5 rps.
        /// </summary>
        public override void ChangeSpeed(double speed)
        {
            ChangeSpeedRps(speed * MaxSpeed, AccelerationRps);
        }

        /// <summary>
        /// Lowers both floors to 0.01 so slow positioning speeds are not clamped up.
        /// SafeMirrorSpeed is lowered first because the MinSpeed setter clamps against it. The
        /// finally block restores both values even when the move throws.
        /// </summary>
        public override void MoveBy(double rpos, double rps, double _acc)
        {
            var safesp = SafeMirrorSpeed;
            var minsp = MinSpeed;
            try
            {
                SafeMirrorSpeed = 0.01;
                MinSpeed = 0.01;
                base.MoveBy(rpos, rps, _acc);
            }
            finally
            {
                MinSpeed = minsp;
                SafeMirrorSpeed = safesp;
            }
        }

        /// <summary>
        /// m_InAxisIndexSearch stays true only while this call runs. With a hall sensor present,
        /// the method only enables the index and reports success.
        /// </summary>
        override public bool FindIndex()
        {
            try
            {
                m_InAxisIndexSearch = true;
                HWEnv.WriteLine("Entering FindIndex for {0}",Id);
                if (!HallSensorPresent)
                {
                    bool res = FindROTIND();
                    if (res) m_IndexFound = true;
                    return res;
                }
                else
                {
                    EnableIndex();
                    return true;
                }
            }
            finally
            {
                m_InAxisIndexSearch = false;
            }
        }
        #endregion // InterfaceOverrides
    }

    public class FBDspMirrorSIGNUM : FBDspMirrorBase
    {
        public FBDspMirrorSIGNUM(ModuleBase m, IEncoder _ctr) : base(m, _ctr) { }
        public override double ParkingPosition { get { return 0.0; } }
        public override int EncCircle { get { return ctr.EncCircle; } }
    }
}
