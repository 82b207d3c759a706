/*
 * Drives one axis of a motion controller board: commands, register writes and status reads go
 * through `mot`, board-wide operations go through `Contr`, and position comes from the encoder
 * `ctr`. A relative move runs StartMovementRelative, which calls PrepareToMove to write
 * acceleration, signed speed, travel and timeout, then sends RUN; CompleteMovement then polls
 * until the axis is idle. Speed-mode motion starts through DspStart and changes speed through
 * ChangeSpeedRps. The Status* predicates cache each status word in LastStatus, and the wait
 * helpers poll those predicates every 100 ms and then read LastStatus. ProcessError logs any fault
 * and clears it, and MoveBy and SpeedUp first run a one-time index search through FindAxisIndex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using melvania.lib;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{

public abstract class FBDspMotor : FBMotorAxis
{
    /// <summary>
    /// Controller shared by the axes; it is used for register dumps, global status and error,
    /// hardware reinitialisation and setup register writes.
    /// </summary>
    public FBDspController Contr;
    /// <summary>
    /// Prefix used in most log lines of this axis.
    /// </summary>
    public string RoleName  = "";
    public int GearBox      = 1;
    /// <summary>
    /// Numeric format used by SpeedStr for every logged speed and acceleration.
    /// </summary>
    public string SpeedFmt  = "F5";
    /// <summary>
    /// Static, so it applies to every instance: when set, InitAxis carries on after a failed index
    /// search instead of throwing.
    /// </summary>
    public static bool IgnoreInitError;
    /// <summary>
    /// Written to the PHASE4 register by Setup and InitAxis only when it is zero or more; a
    /// negative value leaves the register untouched.
    /// </summary>
    public int PhaseOffset;
    public bool HallSensorPresent;
    /// <summary>
    /// Written to HALLMAP in Setup only when HallSensorPresent is set and the value is nonzero.
    /// </summary>
    public int HallMap;
    public double FreeDeceleration = 1.0;
    /// <summary>
    /// Each key must be the name of a DspInfo.RM member, because Setup passes it to Enum.Parse; an
    /// unknown name throws and stops Setup partway through.
    /// </summary>
    public Dictionary<string, object> MotorSetup;
    /// <summary>
    /// Encoder behind Encoder, EncCircle, EmbPos, EncoderPos and the zeroing methods; FindROTIND
    /// reads its revolution count.
    /// </summary>
    public IEncoder ctr;
    public int ResetTime;
    public bool SpeedMode;
    public bool UseIndexMarkCapture;

    /// <summary>
    /// Axis channel on the controller, used for register reads and writes, commands, speed, travel
    /// and status.
    /// </summary>
    public DspAxis mot;

    /// <summary>
    /// Refreshed by StatusReadyOrFail, StatusStop and StatusNotInMovement, and read after a wait by
    /// CheckCompletion, LastStatusInfo, FindROTIND and the movement methods; it only holds the last
    /// value that one of those predicates read.
    /// </summary>
    public DspInfo.ST LastStatus;

    public bool UseMotionStatus;
    /// <summary>
    /// Set once FindIndex succeeds, after which FindAxisIndex no longer searches.
    /// </summary>
    public bool m_IndexFound;
    /// <summary>
    /// True while FindAxisIndex runs, so MoveBy and SpeedUp called from inside an index search do
    /// not start a second search.
    /// </summary>
    protected bool m_InAxisIndexSearch;
    /// <summary>
    /// Only read by PositioningMode; SetPositioningMode does not change it.
    /// </summary>
    protected bool posmode = true;

    /// <summary>
    /// Window in degrees around the deceleration point that PosInRange accepts in SpeedModeMoveTo.
    /// </summary>
    public double postolerance = 2;

    // Extra wait ticks (100 ms each) applied after a wait timeout
    public int ExtendedTimeout = 5;

    /// <summary>
    /// The encoder is stored before any other use; TargetingSpeed is a fraction of MaxSpeed, as
    /// TargetingSpeedRps shows.
    /// </summary>
    protected FBDspMotor(ModuleBase m, IEncoder _ctr): base(m)
    {
        ctr                 = _ctr;
        TargetingSpeed      = 0.05;
        ReturnSpeed         = 0.5;
        RotationAccuracy   = 10;
        InitInEmulationMode = true;
    }

    public override IEncoder Encoder => ctr;

    public override int EncCircle => ctr.EncCircle;

    public override MotorState GetState()
    {
        MotorState rv = DoGetState();
        LogAPI("GetState() => {0}", rv);
        return rv;
    }

    /// <summary>
    /// The checks run in priority order and the first match wins: Blocked, then FAIL, then the
    /// motion bits, then a missing INITOK. For example a status of FAIL plus RUN reports Failed,
    /// and READY plus INITOK with no motion bit reports DoneIdle.
    /// </summary>
    public MotorState DoGetState()
    {
        if (Blocked) return MotorState.Blocked;

        DspInfo.ST Status = GetStatus();

        if ((Status & DspInfo.ST.FAIL) != 0) return MotorState.Failed;
        if ((Status & DspInfo.ST.RUN)  != 0) return MotorState.Running;
        if ((Status & DspInfo.ST.ACC)  != 0) return MotorState.Accelerating;
        if ((Status & DspInfo.ST.DCC)  != 0) return MotorState.Decelerating;
        if ((Status & DspInfo.ST.INITOK) == 0) return MotorState.NotInitialized;
        return MotorState.DoneIdle;
    } //MotorState

    //
    // Returns whether this hardware exists at all
    // 
    public override bool CheckHardwarePresence()
    {
        // Sets the flag and reports the hardware present without querying the device.
        FBHardwarePresent = true;
        return FBHardwarePresent;
    }


    /// <summary>
    /// Format a flag word
    /// </summary>

    public static string FlagsToStr(Type et, uint v)
    {
        // Walks the mask from bit 31 down to bit 0, so names come out from the highest bit to the
        // lowest, joined with "+"; a set bit with no enum name shows as "?". For example 0x6 gives
        // the name of 0x4, then "+", then the name of 0x2.
        if (v == 0) return "[]";
        var b   = new System.Text.StringBuilder();
        uint m = 0x80000000;
        for (int i = 0; i < 32; i++)
        {
            if ((v & m) != 0)
            {
                var nm = Enum.GetName(et, m);
                if (nm == null) nm = "?";
                if (b.Length > 0) b.Append("+");
                b.Append(nm);
            }

            m >>= 1;
        }

        return b.ToString();
    }


    /// <summary>
    /// Execute an action with detailed logging turned on
    /// </summary>
    public void WithDetailedLog(Action a)
    {
        // The previous value is restored in finally, so an exception in the action does not leave
        // detailed logging on, and nested calls give back the outer setting.
        bool d = DetailedLog;
        try
        {
            DetailedLog = true;
            a();
        }
        finally { DetailedLog = d; }
    }

    //
    // Dump Dsp's registers
    //
    public void DumpRegisters(string msg)
    {
        Contr.DumpRegisters(string.Format("DspMotor {0}: {1}", RoleName, msg));
    } //DumpRegisters

    /// <summary>
    /// Prepares the axis in a fixed order: report and clear errors, clear the index with CLRIND,
    /// apply PHASE4, write the MotorSetup table, then set the Hall map and INDOK flag, and check
    /// errors after each stage.
    /// </summary>
    public void Setup()
    {
        if (ProcessError(GetStatus(), "before Setup")) HWEnv.WriteLine("*****Err Status before Setup");

        ShowStatus();
        ShowErrors("before setup");

        DumpRegisters("Before CLRIND");
        // RunCommand first waits for READY and clears errors, so this throws through FatalError if
        // the axis does not become ready.
        RunCommand(DspInfo.CMD.CLRIND);
        // Let the PHASE4 changes take effect
        if (PhaseOffset >= 0)  mot.Wreg(DspInfo.RM.PHASE4, PhaseOffset);

        ShowStatus();
        if (MotorSetup != null)
        {
            foreach (var kv in MotorSetup)
            {
                // The key is turned into a register enum, mot.RegNum maps it to the controller's
                // register number, and the controller writes the value.
                int regNum = mot.RegNum((DspInfo.RM) Enum.Parse(typeof(DspInfo.RM), kv.Key));
                Contr.SetupRegister(regNum, kv.Value);
            }
        }
        if (ProcessError(GetStatus(), "before Setup")) HWEnv.WriteLine("*****Err Status after Setup");
        ShowErrors("after setup 1");

        ShowStatus();
        if (HallSensorPresent)
        {
            // A HallMap of zero keeps whatever map the register already holds.
            if (HallMap != 0)  mot.Wreg(DspInfo.RM.HALLMAP, HallMap);
            var af = mot.Rreg(DspInfo.RM.AFLAGS);
            HWEnv.WriteLine("Dsp AFLAGS: {0} (0x{1:X})", FlagsToStr(typeof(DspInfo.AF), (uint)af), af);
            // Read-modify-write, so only INDOK is added and the other AFLAGS bits keep their
            // values.
            af |= (int)DspInfo.AF.INDOK;
            mot.Wreg(DspInfo.RM.AFLAGS, af);
        }
        if (ProcessError(GetStatus(), "before Setup")) HWEnv.WriteLine("*****Err Status after Setup");
        ShowErrors("after setup");

        DumpRegisters("After Setup");
    } //Setup

    /// <summary>
    /// Sets the INDOK bit in AFLAGS by read-modify-write, leaving the other bits as they were.
    /// </summary>
    public void EnableIndex()
    {
        var af = mot.Rreg(DspInfo.RM.AFLAGS);
        af |= (int)DspInfo.AF.INDOK;
        mot.Wreg(DspInfo.RM.AFLAGS, af);
    }

    /// <summary>
    /// Runs the ROTIND1 index search up to five times (i from 0 to 4), and from the second attempt
    /// on it reinitialises the controller first. An attempt succeeds only when the INDEX1 status
    /// bit is set and the encoder's revolution count has changed during it; either sign alone
    /// counts as a failure.
    /// </summary>
    public bool FindROTIND()
    {
        const DspInfo.ST cmask = DspInfo.ST.INDEX1;
        int prevNRev = 0;
        int i        = 0;
        int prevTo   = 0;

        int initNRev = Encoder.NRevol();
        for (; i <= 4; i++)
        {
            prevNRev = Encoder.NRevol();
            if (i != 0)
            {
                HWEnv.WriteLine("DSP {0}: find index attempt failed, resetting Dsp attempt {1}", RoleName, i + 1);
                Contr.InitializeHardware();
            }
            // The previous TIMEOUT value is saved so the finally block below can restore it after
            // the search.
            prevTo = mot.Rreg(DspInfo.RM.TIMEOUT);
            // For the search, the timeout is set to three times the value of the ROTVEL register.
            mot.Wreg(DspInfo.RM.TIMEOUT, mot.Rreg(DspInfo.RM.ROTVEL) * 3);
            RunCommand(DspInfo.CMD.ROTIND1);
            HWEnv.WriteLine("DSP {1} CFORCE: {0}", mot.Rreg(DspInfo.RM.CFORCE), Name);
            try
            {
                // Polls every 100 ms for READY or FAIL for up to 120 s plus ExtendedTimeout ticks;
                // a timeout or cancellation throws through FatalError, which ends all remaining
                // attempts, but the finally block still restores TIMEOUT.
                WaitFor(() =>
                        {
                            bool ok = StatusReadyOrFail();
                            HWEnv.WriteLine("DSP {2} position: {0:F3}, status: {1}", EmbPos(), StatusString(LastStatus), Name);
                            return ok;
                        }
                        , 2 * 60);
            }
            finally { mot.Wreg(DspInfo.RM.TIMEOUT, prevTo); }

            int NRev = Encoder.NRevol();
            // Uses the status cached by the last StatusReadyOrFail call in the wait above.
            bool fSt = (LastStatus & cmask) != 0;
            if ((LastStatus & DspInfo.ST.FAIL)!= 0)
            {
                HWEnv.WriteLine("***DSP {0}: find index command failed", RoleName);
                ShowStatus(LastStatus);
                ShowError();
                ShowGlobalStatus();
                ShowGlobalError();
            }
            if (fSt)
            {
                if (NRev == prevNRev) HWEnv.WriteLine("DSP {0}: controller detected index, but NRev not changed ({1}). Attempt failed", RoleName, NRev);
                else
                {
                    HWEnv.WriteLine("DSP {0}: index found, NRev changed from {1} to {2}. Success", RoleName, prevNRev, NRev);
                    EnableIndex();
                    HWEnv.WriteLine("DSP {0}: Index found after {3} attempts; NRev initial {1} new {2}", RoleName, initNRev, NRev, i + 1);
                    return true;
                }
            }
            else
            {
                HWEnv.WriteLine("DSP {0}: index not found", RoleName);
                if (NRev != prevNRev) HWEnv.WriteLine("***DSP {0}: controller not detected index, but NRev changer from {1} to {2}. Attempt failed", RoleName, prevNRev, NRev);
            }
        } //for
        // When the loop ends, i is 5, so the message reports five attempts.
        HWEnv.WriteLine("*****DSP {0}: Index not found after {3} attempts, NRev initial {1} final {2}", RoleName, initNRev,
                        Encoder.NRevol(), i);

        return false;
    }



    /// <summary>
    /// Logs the message with the axis name and then always throws ApplicationException with the
    /// same text.
    /// </summary>
    public void FatalError(string msg)
    {
        string m = ErrorMessage(msg);
        HWEnv.WriteLine(m);
        throw new ApplicationException(m);
    }

    public string ErrorMessage(string msg)
    {
        return string.Format("DSP {0}: {1}", Name, msg);
    }

    public void ShowStatus()
    {
        ShowStatus(GetStatus());
    }

    public void ShowStatus(DspInfo.ST st)
    {
        HWEnv.WriteLine("DSP {0} status: {1}", Name, StatusString(st));
    }

    public string StatusInfo()
    {
        var s = GetStatus();
        return "Status: "+ StatusString(s);

    }

    public string LastStatusInfo()
    {
        return "Status: " + StatusString(LastStatus);

    }

    public string StatusString(DspInfo.ST st)
    {
        return FlagsToStr(typeof(DspInfo.ST), (uint)st);
    }

    public void ShowGlobalStatus()
    {
        DspInfo.GST Gstatus = (DspInfo.GST) Contr.GStat();
        HWEnv.WriteLine("DSP: Global status: {0}", FlagsToStr(typeof(DspInfo.GST), (uint)Gstatus));
    }

    public void LogInfo()
    {
        var s = new System.Text.StringBuilder();
        // One line shows axis status, global controller status and whatever a subclass adds
        // through AppendAxisInfo.
        s.AppendFormat("# {0}: {1} G: {2} ", Name, FlagsToStr(typeof(DspInfo.ST), (uint) GetStatus()), FlagsToStr(typeof(DspInfo.GST), (uint) Contr.GStat()));
        AppendAxisInfo(s);
        HWEnv.WriteLine(s.ToString());
    }

    /// <summary>
    /// Hook for subclasses; by default it adds nothing.
    /// </summary>
    public virtual void AppendAxisInfo(System.Text.StringBuilder s)
    {
    }

    public string SpeedStr(double rps)
    {
        return rps.ToString(SpeedFmt);
    }

    /// <summary>
    /// Every status read in this class goes through here, so turning on DetailedLog echoes each
    /// one.
    /// </summary>
    public DspInfo.ST GetStatus()
    {
        DspInfo.ST st = mot.GetStatus();
        if (DetailedLog) ShowStatus(st);
        return st;
    } 

    /// <summary>
    /// Is axis really idle.
    /// </summary>
    public override bool MovementCompleted()
    {
        // Also refreshes LastStatus as a side effect.
        return StatusNotInMovement();
    }
    public bool HasWarning(DspInfo.ST st)
    {
        return (st & DspInfo.ST.MWARN) != 0;
    }

    /// <summary>
    /// Sends CLRERR directly rather than through RunCommand, so it needs no READY status and is
    /// usable while the axis is in a fault state.
    /// </summary>
    public void ClrErr()
    {
        HWEnv.WriteLine("DSP {0}: CLRERROR", Name);
        mot.Command(DspInfo.CMD.CLRERR);
    }

    public string GetError(DspInfo.ERR _er)
    {
        return Contr.ErrToStr(_er);
    }

    public string GetGlobalError()
    {
        return Contr.ErrToStr(Contr.GError());
    }
    public void ShowError()
    {
        // Logs only a nonzero error code.
        DspInfo.ERR er = mot.GetError();
        if (er!=0) HWEnv.WriteLine("*****DSP {0}: Error code {1}", RoleName, GetError(er));
    }

    public void ShowGlobalError()
    {
        HWEnv.WriteLine("DSP: Global error code {0}", GetGlobalError());
    }

    /// <summary>
    /// Logs and returns the current dsp position.
    /// </summary>
    public double ShowStartPos()
    {
        double enc   = GetPos();
        double dspp  = mot.GetPos();
        HWEnv.WriteLine("DSP {0}: starting movement from {1} (DSP), {2} (ENC)", RoleName, dspp, enc);
        return dspp;
    }

    public void ShowTimeMarks()
    {
        // Registers 243 to 245 are read from the controller as unsigned counters and logged as the
        // start, begin-deceleration and end-deceleration marks.
        uint s = FBDspController.ToUint(Contr.Rreg(243));
        uint b = FBDspController.ToUint(Contr.Rreg(244));
        uint e = FBDspController.ToUint(Contr.Rreg(245));
        HWEnv.WriteLine("DSP {0}: time marks: start {1}, begin dcc {2} ({3}s), end dcc {4} ({5}s)", RoleName, s, b, TimeMarksSpan(b, s), e, TimeMarksSpan(e, s));
    }


    /// <summary>
    /// Gives a minus b modulo 2^32, so a counter that wrapped still yields a positive span, then
    /// divides by 10000 to get the seconds shown in the log. For example a = 5 and b = 0xFFFFFFFB
    /// give l = 10 and 0.001 s.
    /// </summary>
    public double TimeMarksSpan(uint a, uint b)
    {
        long l = ((long)a - (long)b);
        if (l < 0) l += 0x100000000;
        return l / 10000.0;
    }
    
    /// <summary>
    /// A warning is only logged. Only FAIL returns true, and in that case the axis error is
    /// cleared, as is the controller's global error when HARDF is also set. A true result therefore
    /// means a fault was found and has already been cleared.
    /// </summary>
    public bool ProcessError(DspInfo.ST st, string msg)
    {
        if (HasWarning(st)) 
        {
            HWEnv.WriteLine("DSP {0}: Warning {1}", Name, msg);
            ShowStatus(st);
            ShowError();
            DumpRegisters("warning");
        }
        if ((st & DspInfo.ST.FAIL) == 0) return false;
        HWEnv.WriteLine("*****DSP {0}: Error {1}", Name, msg);
        ShowStatus(st);
        ShowError();
        DumpRegisters("error");
        if ((st & DspInfo.ST.HARDF) != 0) 
        {
            ShowGlobalStatus();
            ShowGlobalError();
            Contr.ClrErr();
        }
        ClrErr();
        return true;
    }

    /// <summary>
    /// Clears both the controller and the axis errors no matter what the status shows.
    /// </summary>
    public void ShowErrors(string msg)
    {
        HWEnv.WriteLine("DSP {0}: {1}", RoleName, msg);
        ShowStatus();
        ShowError();
        ShowGlobalStatus();
        ShowGlobalError();
        Contr.ClrErr();
        ClrErr();
    }

    /// <summary>
    /// Polls up to ten times: a faulted status is cleared and polled again at once without
    /// sleeping, READY returns, and otherwise it sleeps 100 ms. A true result from TrySleep, which
    /// DoWaitFor treats as cancellation, ends the polling, and any exit without READY throws.
    /// </summary>
    public void ReadyToRun()
    {
        for (int i = 0; i < 10; i++)
        {
            DspInfo.ST st = GetStatus();
            if (ProcessError(st, "before command execution")) continue;
            if (StReady(st)) return;
            if (TrySleep(100)) break;
        }
        FatalError("motor is not ready to run");
    }

    /// <summary>
    /// Reads the status right after a command; ProcessError has already cleared any fault by the
    /// time FatalError throws.
    /// </summary>
    public void CheckCommand(DspInfo.CMD c)
    {
        DspInfo.ST st = GetStatus();
        if (ProcessError(st, "executing command")) FatalError(string.Format("error executing command {0}", c));
    }

    /// <summary>
    /// Checks LastStatus and not a fresh read, so the caller must have refreshed it first through
    /// one of the Status* predicates.
    /// </summary>
    public void CheckCompletion(DspInfo.CMD c)
    {
        if (ProcessError(LastStatus, "command failed")) FatalError(string.Format("command filed {0}", c));
    }

    /// <summary>
    /// Returns true on FAIL as well as on READY, so callers must still check LastStatus for FAIL
    /// after waiting.
    /// </summary>
    public bool StatusReadyOrFail()
    {
        LastStatus = GetStatus();
        return (LastStatus & (DspInfo.ST.READY | DspInfo.ST.FAIL)) != 0;
    }


    public bool StatusStop()
    {
        LastStatus = GetStatus();
        return StStop(LastStatus);
    }

    public bool StatusNotInMovement()
    {
        LastStatus = GetStatus();
        return !StInMovement(LastStatus);
    }

    /// <summary>
    /// Fixed order: wait for READY, clear errors, then issue the command and check the status it
    /// leaves.
    /// </summary>
    public void RunCommand(DspInfo.CMD c)
    {
        ReadyToRun();
        ClrErr();
        Command(c);
    }

    public void Command(DspInfo.CMD c)
    {
        mot.Command(c);
        CheckCommand(c);
    }

    /// <summary>
    /// Starts a run with zero travel and is the start path for SpeedModeMoveTo and DoSpeedUp. A
    /// failed SetSpeed is rethrown only when the status shows BADCMD; otherwise the run starts
    /// anyway.
    /// </summary>
    public void DspStart(double speed, double acceleration)
    {
        // Set acceleration and initial speed
        mot.SetAcceleration(acceleration);
        try { mot.SetSpeed(speed); }
        catch 
        {
            var st = GetStatus();
            if ((st & DspInfo.ST.BADCMD) != 0)
            {
                ShowStatus(st);
                throw;
            }
        }

        //  Set Travel to 0
        mot.SetTravel(0);

        RunCommand(DspInfo.CMD.RUN);
    }

    public bool StInMovement(DspInfo.ST st)
    {
        // Idle means READY is set and ACC, RUN and DCC are all clear. For example READY plus RUN
        // counts as moving, and so does a status with none of these four bits, because READY is
        // missing.
        return (st & (DspInfo.ST.READY | DspInfo.ST.ACC  | DspInfo.ST.RUN | DspInfo.ST.DCC)) != DspInfo.ST.READY; 
    }

    public bool StSoftInMovement(DspInfo.ST st)
    {
        // Unlike StInMovement, this ignores READY and only looks at the motion phase bits.
        return (st & (DspInfo.ST.ACC | DspInfo.ST.RUN | DspInfo.ST.DCC)) != 0;
    }


    public bool StStop(DspInfo.ST st)
    {
        return (st & DspInfo.ST.STOP) != 0; 
    }


    public bool StReady(DspInfo.ST st)
    {
        return (st & DspInfo.ST.READY) != 0; 
    }

    public bool DspInMovement()
    {
        return StInMovement(GetStatus());
    }

    public override bool Rotating()
    {
        return !StStop(GetStatus());
    }

    /// <summary>
    /// In emulation mode, an XilBYEncoderAxis that has a motor model is replaced by a simulated
    /// encoder built from its parameters. A null encoder is returned as is, without initialisation,
    /// so callers must use the returned object.
    /// </summary>
    protected IEncoder InitEncoder(IEncoder ctr, MotorModel m)
    {
        if (ctr!=null)
        {
            if (HWDebugging.EmulationMode && ctr is XilBYEncoderAxis && m!=null)
            {

                var xil = (XilBYEncoderAxis) ctr;
                ctr = new EncoderSim(xil.GetParameters()) {Sim = m};
            }
            ctr.InitializeHardware();
        }
        return ctr;
    }

    public override void Reset()
    {
        LogAPI("Reset()");
        HWEnv.WriteLine("Reset Dsp for {0}", Name);
        ClrErr();
    }

    public override string name()
    {
        return Id;
    }


    public void LogStateInfo(bool fPos)
    {
        if (!DetailedLog) return;
    } //LogStateInfo

    /// <summary>
    /// Gives v with the sign of the second argument, and a zero sign counts as positive. For
    /// example WithSign(2, -30) is -2.
    /// </summary>
    public static double WithSign(double v, double sign)
    {
        return sign>=0 ? v : -v;
    }

    /// <summary>
    /// When from is greater than to, the range wraps through 0. For example from 350 to 10 contains
    /// 5 but not 20.
    /// </summary>
    public bool AngleInRange(double x, double from, double to)
    {
        if (from <= to) return x >= from && x <= to;
        return (x >= from && x < 360) || (x >= 0 && x <= to);
    }

    /// <summary>
    /// Forward distance from one angle to the other, going up through 360. For example from 350 to
    /// 10 gives -340 + 360 = 20, assuming both inputs are in 0 to 360.
    /// </summary>
    public double AngleDist(double from, double to)
    {
        double d = to - from;
        return (d >= 0) ? d : d + 360;
    }

    /// <summary>
    /// Works out how much of a requested move of rpos from spos is left with the axis now at cpos.
    /// For positive rpos: inside the arc, the distance already covered is subtracted; up to 2
    /// degrees behind the start, the backlash is added; up to 2 degrees past the end, the overshoot
    /// is returned as a negative value. Negative rpos uses the mirror cases. Any other position
    /// returns the value 1000, which StartMovementRelative treats as unrecoverable.
    /// </summary>
    public double RemainingAngle(double rpos, double spos, double cpos)
    {
        double epos = MotorCalc.Norm360(spos + rpos);
        // Example: rpos 30, spos 350 and cpos 5 give epos 20; 5 lies in the arc from 350 to 20,
        // and AngleDist(350, 5) is 15, so 15 degrees remain.
        return (rpos >= 0)
            ? AngleInRange(cpos, spos, epos) ? rpos - AngleDist(spos, cpos) : AngleInRange(cpos, MotorCalc.Norm360(spos - 2), spos) ? rpos + AngleDist(cpos, spos) : AngleInRange(cpos, epos, MotorCalc.Norm360(spos + rpos + 2)) ? -AngleDist(epos, cpos) : 1000
            : AngleInRange(cpos, epos, spos) ? rpos + AngleDist(cpos, spos) : AngleInRange(cpos, spos, MotorCalc.Norm360(spos + 2)) ? rpos - AngleDist(spos, cpos) : AngleInRange(cpos, MotorCalc.Norm360(epos - 2), epos) ? AngleDist(cpos, epos) : 1000;
    }
    /// <summary>
    /// Runs the index search first unless already inside one, then starts the move and blocks until
    /// it completes. If the start fails, StartMovementRelative returns 0, and CompleteMovement then
    /// waits only one tick plus ExtendedTimeout ticks.
    /// </summary>
    public override void MoveBy(double rpos, double rps, double _acc)
    {
        if (!m_InAxisIndexSearch) FindAxisIndex(true);
        double fromPoss = GetPos();
        
        HWEnv.WriteLine("MoveBy {0} from {1:f3} by {2:f3}, speed {3} rps", RoleName, fromPoss, rpos, SpeedStr(rps));
        double epos = MotorCalc.Norm360(fromPoss + rpos);
        double est  = StartMovementRelative(rpos, rps, _acc);
        CompleteMovement(est);
        double tpos         = GetPos();
        HWEnv.WriteLine("Arrived to {0:f3}, expected {1:f3}, difference {2:f4}", tpos, epos, MotorCalc.ShortAnglePath(tpos, epos));
    } //MoveBy

    public void CompleteMovement(double timeEst = 10)
    {
        LogStateInfo();
        bool ok = false;
        
        // A timeout here does not throw; it sends ABORT and carries on with error processing.
        ok = TryWaitFor(StatusNotInMovement, timeEst, LastStatusInfo);
        ShowTimeMarks();
        if (!ok)
        {
            HWEnv.WriteLine("DSP {0}: NotInMovement timeout, applying abort", Name);
            Abort();
        } 
        // Clears any fault that the final status read captured, so the next command does not start
        // from an error state.
        ProcessError(LastStatus, "in complete movement");
        HWEnv.WriteLine("DSP {1}: Movement completed. Position: {0:f3}", GetPos(), RoleName);

        // Leaves the axis READY for the next command where possible; the result is not checked.
        WaitAxisReady();

        LogStateInfo();
    } //CompleteMovement

    /// <summary>
    /// Returns the DSP's time estimate on success and 0 when the axis is not ready or every start
    /// attempt fails. It makes up to five RUN attempts, and after a failed start it recomputes the
    /// remaining travel from the current position with RemainingAngle.
    /// </summary>
    public override double StartMovementRelative(double _pos, double _rps, double _accel)
    {
        if (!WaitAxisReady()) return 0;

        ClrErr();
        double speed = LimitedSpeedRps(_rps);
        double pos   = _pos;
        _accel        = MotorCalc.LimitAcceleration(speed, _accel, pos);
        double cpos  = this.GetPos();

        double est   = 0;
        HWEnv.WriteLine("Start Movement {2} from {0:F2} by {1:F3}, speed {3} rps accel {4}", cpos, pos, RoleName, SpeedStr(speed), SpeedStr(_accel));
        DspInfo.ST dstatus = GetStatus();
        ProcessError(dstatus, "before PrepareToMove to relative position");
        HWEnv.WriteLine("");
        // Each start attempt rewrites the movement parameters up to 29 times until READY shows;
        // the 100 ms sleep happens only when there was no fault, because a cleared fault retries
        // at once.
        for (int di = 1; di <= 5; di++)
        {
            int diCount = 30;
            int i;
            for (i = 1; i < diCount; i++)
            {
                est = PrepareToMove(pos, speed, _accel);
                HWEnv.WriteLine("StartMovementTo  {0} Range {1:F3} acc {2} speed {3} time estimate {4:F1}", Name, Math.Abs(pos), SpeedStr(_accel), SpeedStr(speed), est);
                dstatus = GetStatus();
                if (!ProcessError(dstatus, "before start movement to relative position"))
                {
                    if (StReady(dstatus)) break;
                    HWEnv.WriteLine("DSP [{0}] Axis not ready after {1} attempts Status {2}", Name, i, dstatus);
                    Thread.Sleep(100);
                }
            } //for i
            dstatus = GetStatus();
            if (!StReady(dstatus))
            {
                HWEnv.WriteLine("DSP [{0}] Axis not ready after {1} attempts Status {2}", Name, diCount, dstatus);
            }
            ShowStartPos();
            // RUN is sent directly, not through RunCommand, so a failed start is handled by the
            // retry below and does not throw.
            mot.Command(DspInfo.CMD.RUN);
            dstatus = GetStatus();
            if (!ProcessError(dstatus, "starting movement to relative position")) return est;
            // In emulation mode the estimate is returned even when the start reported a fault.
            if (EmulationMode) return est;
            HWEnv.WriteLine("DSP [{0}] Attempt {1} to start movement from {2:F3} by {3:F3} failed", Name, di, cpos, pos);
            double fpos = GetPos();
            // Adjust the rest of movement to new conditions
            pos = RemainingAngle(pos, cpos, fpos);
            // 1000 is RemainingAngle's marker for a position outside the planned arc and its 2
            // degree margins.
            if (pos >= 1000)
            {
                HWEnv.WriteLine("DSP [{0}] Can't restart movement from {1:F3}", Name, fpos);
                break;
            }
            // The next attempt measures from where the axis actually stopped.
            cpos = fpos;
            HWEnv.WriteLine("DSP [{0}] Restarting movement from {1:F3} by {2:F3}", Name, cpos, pos);
        } //for di;
        HWEnv.WriteLine("failed to start movement to relative position");
        return 0;
    } //StartMovementRelative

    /// <summary>
    /// A running axis is stopped first, with up to five STOP commands 1 s apart. Then READY is
    /// polled for up to 29 ticks of 100 ms, and the method returns false if the axis does not stop
    /// or is still not READY.
    /// </summary>
    public override bool WaitAxisReady()
    {
        DspInfo.ST dstatus = GetStatus();
        if (ProcessError(dstatus, "entering WaitAxisReady")) dstatus = GetStatus();
        if (StSoftInMovement(dstatus))
        {
            HWEnv.WriteLine("DSP {0}: axis is moving when entering WaitAxisReady! Attempt to stop", RoleName);
            bool ok = false;
            for (int i = 1; i <= 5; i++)
            {
                Stop();
                Thread.Sleep(1000);
                if (MovementCompleted())
                {
                    ok = true;
                    ShowStatus(GetStatus());
                    break;
                }
            }
            if (!ok)
            {
                HWEnv.WriteErrorLine("DSP {0}: Failed to stop axis!", RoleName);
                return false;
            }
        }
        int diCount = 30;
        for (int di = 1; di < diCount; di++)
        {
            dstatus = GetStatus();
            if (!ProcessError(dstatus, "in WaitAxisReady"))
            {
                if (StReady(dstatus)) break;
                HWEnv.WriteLine("DSP [{0}] Axis not ready after {1} attempts Status {2}", Name, di, dstatus);
                ShowStatus(dstatus);
                Thread.Sleep(100);
            }
        }
        dstatus = GetStatus();
        if (!StReady(dstatus))
        {
            HWEnv.WriteLine("DSP [{0}] Axis not ready after {1} attempts Status {2}", Name, diCount, dstatus);
            return false;
        }
        return true;
    } //WaitAxisReady

    /// <summary>
    /// A travel of 0 returns 0 without commanding anything; otherwise RunCommand is used, so a
    /// failed start throws.
    /// </summary>
    public double StartMovementRps(double rpos, double speed, double acceleration)
    {
        if (rpos == 0) return 0;
        double est = PrepareToMove(rpos, speed, acceleration);
        ShowStartPos();
        RunCommand(DspInfo.CMD.RUN);
        return est;
    }

    /// <summary>
    /// Writes acceleration, speed signed by the direction of rpos, travel and a timeout, then
    /// returns the DSP's own time estimate; it throws if the axis channel is null.
    /// </summary>
    public double PrepareToMove(double rpos, double speed, double acceleration)
    {
        HWEnv.WriteLine("DSP {1}: Requested movement by {0:F3} deg, speed {2} rps, acceleration {3} rps2", rpos, RoleName, SpeedStr(speed), SpeedStr(acceleration));
        GetPos();
        LogStateInfo();
        LogEncoderInformation("DSP prepare to move");
        string mess;
        if (mot == null)
        {
            mess = "Null mot during PrepareToMove for DspAzimuth";
            HWEnv.WriteLine(mess);
            throw new Exception(mess);
        }
        // Requests below the axis minimum are raised to that minimum.
        if (acceleration < mot.MinAcceleration)
        {
            acceleration = mot.MinAcceleration;
        }

        mot.SetAcceleration(acceleration);

        // The direction comes from the sign of rpos; a travel of 0 gives a positive speed.
        mot.SetSpeed(WithSign(speed, rpos));
        
        // Set Travel
        mot.SetTravel(rpos);

        // Ask estimation time from DSP
        double hdsp = mot.Rrc(DspInfo.RM.ESTTIME);
        // Assert time estimations
        double hcalc = MotorCalc.MovementTime(rpos, speed, acceleration);
        // The timeout is the software estimate times 1.5 plus 20 s; for example an estimate of 10
        // s gives 35 s.
        double tim = hcalc * 1.5 + 20;
        mot.SetTimeout(tim);
        HWEnv.WriteLine("DSP {0}: Start movement by {1:F3} deg, speed {2} rps, acceleration {3} rps2", RoleName, rpos, SpeedStr(speed), SpeedStr(acceleration));
        HWEnv.WriteLine("DSP {0}: Software estimation: {1:f3}s, DSP estimation: {2:f3}s, timeout: {3:f3}s", RoleName, hcalc, hdsp, tim);
        // Warns when the two estimates differ by more than 10% of the software estimate; a
        // software estimate of zero or less skips the check, which avoids dividing by zero.
        if (hcalc > 0 && Math.Abs((hcalc - hdsp) / hcalc) > 0.1)
            HWEnv.WriteLine("DSP {0}: *** WARNING *** Software/DSP estimations difference is more than 10%", RoleName);

        // Returns the DSP estimate, not the software one.
        return hdsp;
    } //PrepareToMove
    /// <summary>
    /// Hook for subclasses; by default it logs nothing.
    /// </summary>
    public virtual void LogEncoderInformation(string _where)
    {
    } //LogEncoderInformation

    /// <summary>
    /// Runs at the deceleration speed from MotorCalc.DecelerationPosition, polls the position
    /// tightly until it is within postolerance of the deceleration point, sends STOP, and then
    /// waits for the STOP status.
    /// </summary>
    public void SpeedModeMoveTo( double cpos, double rpos, double speed, double acc, double dec)
    {
        double timout;
        double decSpeed;
        double decpos = MotorCalc.DecelerationPosition(cpos, rpos, speed, acc, dec, out decSpeed, out timout);
        HWEnv.WriteLine("DSP {0}: Deceleration position: {1:f4}, speed {2} rps, timeout: {3}", RoleName, decpos, SpeedStr(decSpeed), timout);
        DspStart(WithSign(decSpeed, rpos), acc);

        bool fp = false;
        try
        {
            // The finally block sends STOP even when the wait times out or the predicate throws.
            fp = TryFastWait(() => PosInRange(decpos, postolerance), timout);
        }
        finally 
        {
            FastStop();
        } 
        if (!fp) HWEnv.WriteLine("DSP {0}: timeout looking for target angle in speed move movement", RoleName);
        // Waits twice the time needed to slow from decSpeed to zero, plus 20 s, and throws if the
        // axis does not report STOP by then.
        WaitFor(StatusStop, ChangeSpeedTime(decSpeed, 0, dec) * 2 + 20, LastStatusInfo);
        ProcessError(LastStatus, "waiting for stop in speed mode movement");
    } //SpeedModeMoveTo

    public bool PosInRange(double pos, double tolerance)
    {
        double cpos = GetPos();
        if (Math.Abs(MotorCalc.ShortAnglePath(cpos, pos)) <= tolerance)
        {
            HWEnv.WriteLine("DSP {0}: decelerating at pos {1}", RoleName, cpos);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Busy-polls with Sleep(0) instead of 100 ms ticks, for quick reaction. The predicate is
    /// checked before the deadline, and a negative timeout becomes 10 s.
    /// </summary>
    public bool TryFastWait(Func<bool> pred, double timeout)
    {
        if (timeout < 0)
        {
            HWEnv.WriteLine("Internal error: negative wait timeout {0}. Using 10s instead.",timeout);
            timeout = 10;
        }
        DateTime ed = DateTime.Now.AddSeconds(timeout);
        while (!pred())
        {
            if (DateTime.Now > ed) return false;
            Sleep(0);
        }
        return true;
    }

    /// <summary>
    /// Same STOP command as DspStop but without logging, for use in the tight speed-mode path.
    /// </summary>
    public void FastStop()
    {
        mot.Command(DspInfo.CMD.STOP);
    }

    public void LogPos(double cpos)
    {
        // Logs the DSP's own position next to the encoder position given by the caller, with their
        // difference.
        double dpos = mot.GetPos();
        HWEnv.WriteLine("{3} Position: ENCODER={0:F3}, DSP={1:F3}, Dif={2:F3}", cpos, dpos, (dpos - cpos), ctr.Name);
    }

    public void LogPos()
    {
        LogPos(GetPos());
    }

    /// <summary>
    /// Does nothing if the axis is idle. Otherwise it sends STOP and waits, with a timeout based on
    /// the current speed, for the STOP status, throwing if it does not come.
    /// </summary>
    public override void ForceMovementCompletion()
    {
        HWEnv.WriteLine("DSP: Before !InMovement {0}", Name);
        if (!InMovement()) return;
        HWEnv.WriteLine("DSP: {0} moves. Forcing movement completion", Name);
        double csp = ActualSpeedRps();
        HWEnv.WriteLine("DSP before DspStop {1}: Speed: {0} rps", SpeedStr(csp), RoleName);
        DspStop();
        HWEnv.WriteLine("DSP: Before WaitFor StatusStop: {0} ", Name);
        WaitFor(StatusStop, ChangeSpeedTime(csp, 0, AccelerationRps) * 2 + 20, LastStatusInfo);
        ProcessError(LastStatus, "waiting for stop in forced movement completion");
    }

    /// <summary>
    /// Throws through FatalError on timeout or cancellation, while TryWaitFor only logs and returns
    /// false.
    /// </summary>
    public void WaitFor(Func<bool> pred, double timeout, Func<string> info = null)
    {
        int code;
        var s = DoWaitFor(pred, timeout, out code, info);
        if (code != 0) FatalError(s);
    }

    public bool TryWaitFor(Func<bool> pred, double timeout, Func<string> info = null)
    {
        int code;
        var s = DoWaitFor(pred, timeout, out code, info);
        if (code == 0) return true;
        HWEnv.WriteLine(ErrorMessage(s));
        return false;
    }

    /// <summary>
    /// Polls every 100 ms for t1 ticks plus ExtendedTimeout more, and logs progress every 20 ticks
    /// when info is given. The error code is 0 on success with a null message, 1 on cancellation
    /// from TrySleep and 2 on timeout; a negative timeout becomes 10 s.
    /// </summary>
    public string DoWaitFor(Func<bool> pred, double timeout, out int errCode, Func<string> info = null)
    {
        if (timeout < 0)
        {
            HWEnv.WriteLine("Internal error: negative wait timeout {0}. Using 10s instead.", timeout);
            timeout = 10;
        }
        // Example: a timeout of 2.3 s rounds up to 3, which gives t1 = 31 ticks and, with
        // ExtendedTimeout 5, t2 = 36 ticks, about 3.6 s.
        int t1 = (int)Math.Ceiling(timeout) * 10 + 1;
        int t2 = t1 + ExtendedTimeout;
        for (int i = 0; i < t2; i++)
        {
            if (i == t1) HWEnv.WriteLine("Wait timeout {0}s expired. Waiting {1:F2}s more{2}", t1 / 10.0, ExtendedTimeout / 10.0, info == null ? "" : ". " + info());
            if (pred())
            {
                HWEnv.WriteLine("Wait for {0} in {4} succeeded after {1:F2}s, requsted timeout {2:F2}s{3}", pred.Method.Name, i / 10.0, timeout, info == null ? "" : ", " + info(),Name);
                errCode = 0;
                return null;
            }
            if (info!=null && i%20 == 0) HWEnv.WriteLine("Wait for {0}, in {3} passed {1:F2}s, {2}",pred.Method.Name, i/10.0, info(),Name);
            if (TrySleep(100))
            {
                errCode = 1;
                if (info != null) HWEnv.WriteLine("Wait for {0} in {3} cancelled after {1:F2}s, {2}", pred.Method.Name, i / 10.0, info(), Name);
                return pred.Method.Name + " wait cancelled";
            }
        }
        errCode = 2;
        if (info != null) HWEnv.WriteLine("Wait for {0} in {3}  timeout of {1:F2}, {2}", pred.Method.Name, t2/10.0, info(),Name);
        return pred.Method.Name + " wait timeout";
    }

    /// <summary>
    /// The time to change speed at constant acceleration, times 1.5, plus 1 s. For example going
    /// from 0 to 2 rps at 0.5 rps2 gives 4 × 1.5 + 1 = 7 s.
    /// </summary>
    public double ChangeSpeedTime(double from, double to, double acc)
    {
        return Math.Abs((to - from) / acc) * 1.5 + 1.0;
    }

    public override bool InMovement()
    {
        return DspInMovement();
    }

    


    #region IHWMotor Members

    /// <summary>
    /// Only logs the call; no hardware is touched.
    /// </summary>
    public override void PowerDown()
    {
        LogAPI("PowerDown()");
    }

    public override void PowerUp()
    {
        LogAPI("PowerUp()");
        // Logs the call, then runs the base class power-up initialisation.
        PowerUpInit();
    }


    public override void Stop()
    {
        LogAPI("Stop()");
        DspStop();
    }
    //
    // Stop the guy ASAP
    //
    public void DspStop()
    {
        LogStateInfo();
        HWEnv.WriteLine("Stop {0}", Name);
        mot.Command(DspInfo.CMD.STOP);
    }

    public void Abort()
    {
        HWEnv.WriteLine("DSP {0}: Abort", RoleName);
        mot.Command(DspInfo.CMD.ABORT);
    }

    public override void EmergencyStop()
    {
        LogAPI("EmergencyStop()");
         // ABORT is sent before the base emergency stop handling runs.
         Abort();
        base.EmergencyStop();
        HWEnv.WriteLine("Emergency Stop {0}", Name);
    }

    /// <summary>
    /// Returns 0 without any hardware search.
    /// </summary>
    public override double LocateZeroMark()
    {
        LogAPI("LocateZeroMark() => 0");
        return 0;
    }

    /// <summary>
    /// Only logs the requested value.
    /// </summary>
    public override void SetZeroPosition(double _pos)
    {
        LogAPI("SetZeroPosition({0})", _pos);
    }

    //
    // Sets current position to 0.0
    //
    public override void SetZeroPosition()
    {
        // Uses the encoder's ZeroCounter2, unlike ZeroCounter, which calls ZeroCounter.
        ctr.ZeroCounter2();
    }

    public override double GetPos()
    {
        // Returns 0 when not in emulation mode and the USB device is not ready, so callers cannot
        // tell that case from a true 0 degrees.
        return (EmulationMode || USBDevice.Instance.Ready)
                   ? EmbPos()
                   : 0;
    }


    public override double ActualSpeedRps()
    {
        return mot.GetActualSpeed();
    }


    /// <summary>
    /// Does nothing; PositioningMode keeps its initial value.
    /// </summary>
    public override void SetPositioningMode(bool bPos)
    {
    }

    public bool PositioningMode
    {
        get { return posmode; }
    }

    public virtual double EmbPos()
    {
        // Keeps the low 24 bits of the counter and scales by counts per revolution; for example
        // with EncCircle 36000 a count of 9000 gives 90 degrees.
        var x = (int)ctr.CurrentPosition & 0x00FFFFFF;
        return x * 360.0/EncCircle;
    }
    public override int EncoderPos
    {
        get { return (int)ctr.CurrentPosition; }
    }
    public override void ZeroCounter()
    {
        ctr.ZeroCounter();
    }

    public double ReturnSpeed { get; set; }

    public int RotationAccuracy { get; set; }

    public double TargetingSpeed { get; set; }

    /// <summary>
    /// For example a TargetingSpeed of 0.05 with a MaxSpeed of 20 gives 1 rps.
    /// </summary>
    public double TargetingSpeedRps => TargetingSpeed*MaxSpeed;

    public override double GetReturnSpeed()
    {
        double rv = ReturnSpeed;
        LogAPI("GetReturnSpeed() => {0}", rv);
        return rv;
    }

    public override double GetTargetingSpeed()
    {
        double rv = TargetingSpeed;
        LogAPI("GetTargetingSpeed() => {0}", rv);
        return rv;
    }


    #endregion

    #region IHWMotor Members


    /// <summary>
    /// Searches for the index only when FindIndexOnInit is set, and throws on failure unless
    /// IgnoreInitError is set; PHASE4 is then written again when PhaseOffset is zero or more.
    /// </summary>
    public virtual void InitAxis()
        {
            var done = FindAxisIndex(false);
            if (!done && !FBDspMotor.IgnoreInitError) throw new ApplicationException("Motor initalization failed for "+ Name);
            if (PhaseOffset >= 0)
            {
                mot.Wreg(DspInfo.RM.PHASE4, PhaseOffset);
            }
        }


    /// <summary>
    /// Sets the acceleration and new target speed, then polls the actual speed every 100 ms for up
    /// to 50 tries until it is within 10% of the target. A failed SetSpeed is rethrown only when
    /// the status shows BADCMD, and the method still returns normally if the speed never settles.
    /// </summary>
    public void ChangeSpeedRps(double speed, double acceleration)
    {
        TraceStatus();
        mot.SetAcceleration(acceleration);
        double oldTarget = mot.GetSpeed();
        double aspeed   = mot.GetActualSpeed();
        HWEnv.WriteLine("DSP {0} ChangeSpeedRps: Actual = {1}, Old target = {2}, New target = {3}", RoleName,SpeedStr(aspeed), SpeedStr(oldTarget), SpeedStr(speed));

        TraceStatus();
        mot.SetAcceleration(acceleration);
        try { mot.SetSpeed(speed);
            for (int i = 0; i < 50; i++)
            {
                aspeed   = mot.GetActualSpeed();
                // For example, a target of 2 rps accepts 1.8 to 2.2; a target of 0 needs an actual
                // speed of exactly 0.
                if (Math.Abs(aspeed-speed) <= 0.1*Math.Abs(speed)) break;
                Thread.Sleep(100);
            }
        }
        catch
        {
            var st = GetStatus();
            ShowStatus(st);
            if ((st & DspInfo.ST.BADCMD) != 0)
            {
                var er = mot.GetError();
                HWEnv.WriteLine("*****Dsp Error in ChangeSpeedRps {0}", GetError(er));
                throw;
            }
        }
        HWEnv.WriteLine("DSP {0} SetSpeed done", RoleName);
        TraceStatus();
        HWEnv.WriteLine("DSP {0} SetSpeed: target = {1}", RoleName, SpeedStr(mot.GetSpeed()));
    }

    /// <summary>
    /// Logs the status, and on a warning or fault also logs the error, clears it and shows the
    /// status again.
    /// </summary>
    public void TraceStatus()
    {
        var st = GetStatus();
        ShowStatus(st);
        if ((st & (DspInfo.ST.MWARN | DspInfo.ST.FAIL)) != 0)
        {
            ShowError();
            HWEnv.WriteLine("DSP {0} Clear Error", Name);
            ClrErr();
            ShowStatus();
        }
    }

    /// <summary>
    /// Uses the axis default acceleration.
    /// </summary>
    public override bool SpeedUp(double rps)
    {
        if (!m_InAxisIndexSearch) FindAxisIndex(true);
        return SpeedUp(rps, AccelerationRps);
    }

    /// <summary>
    /// From standstill, it waits up to 20 s for the STOP status, starts with DspStart and waits for
    /// READY. While moving, it first lets any acceleration or deceleration finish, waits for READY,
    /// and only then changes speed. It returns false on any timeout or fault.
    /// </summary>
    public bool DoSpeedUp(double rps, double acc)
    {
        if (!m_InAxisIndexSearch) FindAxisIndex(true);
        DspInfo.ST st = GetStatus();
        if (!StInMovement(st))
        {
            // Start movement from stop
            if (!TryWaitFor(StatusStop, 20, LastStatusInfo)) return false;
            DspStart(rps, acc);
            if (!TryWaitFor(StatusReadyOrFail, ChangeSpeedTime(0, rps, acc), LastStatusInfo)) return false;
            return !ProcessError(LastStatus, "on speed-up");
        }
        double csp   = ActualSpeedRps();
        // Polls every 200 ms with no time limit until both ACC and DCC are clear.
        while ((st & (DspInfo.ST.ACC | DspInfo.ST.DCC)) != 0)
        {
            st  = GetStatus();
            Thread.Sleep(200);
        }
        double tsp = mot.GetSpeed();
        csp        = ActualSpeedRps();

        if (!TryWaitFor(StatusReadyOrFail, ChangeSpeedTime(csp, tsp, AccelerationRps), LastStatusInfo)) return false;
        if (ProcessError(LastStatus, "accelerating or decelerating"))
        {
            return false;
        }

        double est = ChangeSpeedTime(csp, rps, acc);
        ChangeSpeedRps(rps, acc);
        if (!TryWaitFor(StatusReadyOrFail, est, LastStatusInfo)) return false;
        return !ProcessError(LastStatus, "changing speed");
    }

    public override bool SpeedUp(double rps, double acc)
    {
        if (!m_InAxisIndexSearch) FindAxisIndex(true);
        LogAPI("SpeedUp({0}), acc {1}",rps,acc);
        bool fRet = DoSpeedUp(rps, acc);
        LogAPI("SpeedUp => {0}", fRet);
        return fRet;
    }

    /// <summary>
    /// Returns false only when a needed FindIndex call fails. It returns true when no search is
    /// needed or the index was already found, and the in-search flag is cleared in finally even if
    /// FindIndex throws.
    /// </summary>
    public override bool FindAxisIndex(bool force)
    {
        bool fRes = false;
        try
        {
            m_InAxisIndexSearch = true;
            if (FindIndexOnInit || force)
                if (!m_IndexFound)
                {
                    if (!FindIndex()) return false;
                    m_IndexFound = true;
                    fRes = true;
                }

            // Reached when no search was needed or the search succeeded.
            fRes = true;
        }
        finally
        {
            m_InAxisIndexSearch = false;
        }
        return fRes;
    }

    public abstract void DoInitializeHardware();

    #endregion

    #region Status
    public abstract void LogStateInfo();

    public abstract void LogPosAxis();

    /// <summary>
    /// Called by FindAxisIndex until one call succeeds; after that m_IndexFound stops further
    /// calls.
    /// </summary>
    public abstract bool FindIndex();
    #endregion
}

} //DeflectionC
