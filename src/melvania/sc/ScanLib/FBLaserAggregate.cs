/*
 * Groups a laser, its shutter and a safety block, and hardware initialization runs the power-on
 * sequence, whose result is dropped. Subclasses supply the abstract steps and get helpers to log
 * the laser's on/off state, to initialize the registered frequency block if it is not yet
 * initialized, and to switch the audio indicator. Each helper looks its block up through the
 * manager and does nothing when the manager or the block is missing.
 */
using melvania.lib.HWEnv;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The laser with its shutter and safety station as one block; the hardware init is the
    /// power-on sequence.
    /// </summary>
    public abstract class FBLaserAggregate : FunctionalBlock, ILaserAggregate
    {
        protected ILaser m_Laser;
        protected IShutter m_LaserShutter;
        protected FBLaserSafetyNoDeflection m_LaserSafety;

        public FBLaserAggregate(ILaser _il, IShutter _ish, IShutter _ircsh, FBLaserSafetyNoDeflection _lsf)
        {
            m_Laser = _il;
            m_LaserShutter = _ish;
            m_LaserSafety = _lsf;
            m_FBlockEnabled = true;
        }

        public override void InitializeHardware()
        {
            LaserOnPowerOn();
        }

        public abstract bool LaserOnPowerOn();
        public abstract bool LaserScan();
        public abstract void LaserScanCheck();
        public abstract bool LaserCalibrate();
        public abstract bool LaserReset();
        public abstract bool LaserIdle();
        public abstract bool LaserCheckInvisible();
        public abstract bool CheckLaserSafetyFlags();

        protected void ReportLaserState(string step)
        {
            FBLaser laser = m_Laser as FBLaser;
            // Shows "?" when the laser is not an FBLaser, since only that type exposes IsOn.
            HWEnv.WriteLine("{0} {1}: laser {2}", name(), step, laser == null ? "?" : laser.IsOn ? "on" : "off");
        }

        /// <summary>
        /// Sets the registered frequency control up for the laser's pulse rate.
        /// </summary>
        protected void InitFrequency()
        {
            FunctionalBlock freq = manager?.Fblocks[FBRole.Freq];
            // The initialized flag keeps a repeated call from running Init again.
            if (freq != null && !freq.FBlockSInitialized)
                freq.Init();
        }

        protected void StartSound()
        {
            Sound(true);
        }

        protected void StopSound()
        {
            Sound(false);
        }

        private void Sound(bool on)
        {
            FBAudioIndicator audio = manager?.Fblocks[FBRole.FBAudioIndicator] as FBAudioIndicator;
            if (audio != null)
                audio.State = on;
        }
    }
}
