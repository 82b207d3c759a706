using melvania.lib.HWEnv;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Applies the CBUS values of the named operation mode (the laser power set points).
    /// </summary>
    public delegate bool SetPowerParams(string configName);

    /// <summary>
    /// The laser safety station (BX62 logic): it latches a trip flag when the beam is visible while
    /// the deflection is slower than its speed limit (parameter PRM_SPEEDLIMIT). Each hook reads
    /// the flags and is true while none is set; ResetLaserSafety clears them.
    /// </summary>
    public class FBLaserSafetyNoDeflection : CBUSFunctionalBlock
    {
        public const int DAT_FLAGS = 1;
        public const int PRM_RESET = 1;
        public const int PRM_SPEEDLIMIT = 3;

        public SetPowerParams SetPowerParamsCall;

        public FBLaserSafetyNoDeflection(CBUSStation st) : base(st)
        {
        }

        public bool OnAppStart()
        {
            StopMotor();
            ResetLaserSafety();
            LogSpeed();
            return CheckFlags("OnAppStart");
        }

        public bool CheckAfterLaserOn()
        {
            return CheckFlags("CheckAfterLaserOn");
        }

        public bool OnBeforeLaserVisible()
        {
            return CheckFlags("OnBeforeLaserVisible");
        }

        public bool OnAfterLaserVisible()
        {
            return CheckFlags("OnAfterLaserVisible");
        }

        public bool OnAfterShutterClose()
        {
            return CheckFlags("OnAfterShutterClose");
        }

        public bool OnAfterScan()
        {
            return CheckFlags("OnAfterScan");
        }

        public void ResetLaserSafety()
        {
            Station.WPRM(PRM_RESET, 1);
        }

        /// <summary>Deflection speed as the station measures it; none without a deflection.</summary>
        public virtual int GetSpeed()
        {
            return 0;
        }

        public int GetSpeedLimit()
        {
            return Station.RPRM(PRM_SPEEDLIMIT);
        }

        protected virtual void StopMotor()
        {
        }

        public virtual void LogSpeed()
        {
            HWEnv.WriteLine("BX62 SpeedLimit PRM3={0}; Speed {1}", GetSpeedLimit(), GetSpeed());
        }

        protected bool CheckFlags(string hook)
        {
            int flags = Station.RDAT(DAT_FLAGS);
            if (flags != 0)
                HWEnv.WriteErrorLine("BX62 {0}: safety flags 0x{1:X}", hook, flags);
            return flags == 0;
        }
    }
}
