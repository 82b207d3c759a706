using System;

using melvania.lib.HWEnv;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The laser with its shutters and safety station as one block: the beam is shown only through
    /// an open shutter and hidden by closing it. The hardware init is the power-on sequence.
    /// </summary>
    public class FBLaserAggregate : FunctionalBlock, ILaserAggregate
    {
        protected ILaser m_Laser;
        protected IShutter m_LaserShutter;
        protected IShutter m_RcShutter;
        protected FBLaserSafetyNoDeflection m_LaserSafety;

        public FBLaserAggregate(ILaser _il, IShutter _ish, IShutter _ircsh, FBLaserSafetyNoDeflection _lsf)
        {
            m_Laser = _il;
            m_LaserShutter = _ish;
            m_RcShutter = _ircsh;
            m_LaserSafety = _lsf;
            m_FBlockEnabled = true;
        }

        public override string name()
        {
            return "FBLaserAggregate";
        }

        public override void InitializeHardware()
        {
            LaserOnPowerOn();
        }

        public virtual bool LaserOnPowerOn()
        {
            ReportLaserState("PowerOn");
            m_Laser.Off();
            CloseShutters();
            InitFrequency();
            return m_LaserSafety == null || m_LaserSafety.OnAppStart();
        }

        public virtual bool LaserScan()
        {
            StartSound();
            bool ok = m_LaserSafety == null || m_LaserSafety.OnBeforeLaserVisible();
            m_LaserSafety?.ResetLaserSafety();
            m_Laser.On();
            m_RcShutter?.OpenWait();
            m_LaserShutter?.OpenWait();
            return (m_LaserSafety == null || m_LaserSafety.OnAfterLaserVisible()) && ok;
        }

        public virtual void LaserScanCheck()
        {
            LaserScan();
        }

        public virtual bool LaserCalibrate()
        {
            m_LaserShutter?.CloseNoCheck();
            m_Laser.Off();
            return LaserCheckInvisible();
        }

        public virtual bool LaserReset()
        {
            try
            {
                m_Laser.Off();
            }
            finally
            {
                CloseShutters();
                StopSound();
            }
            return true;
        }

        public virtual bool LaserIdle()
        {
            m_Laser.Off();
            CloseShutters();
            StopSound();
            return true;
        }

        public virtual bool LaserCheckInvisible()
        {
            return m_LaserSafety == null || m_LaserSafety.OnAfterShutterClose();
        }

        public virtual bool CheckLaserSafetyFlags()
        {
            return m_LaserSafety == null || m_LaserSafety.OnAfterScan();
        }

        protected void ReportLaserState(string step)
        {
            FBLaser laser = m_Laser as FBLaser;
            HWEnv.WriteLine("{0} {1}: laser {2}", name(), step, laser == null ? "?" : laser.IsOn ? "on" : "off");
        }

        /// <summary>
        /// Sets the registered frequency control up for the laser's pulse rate.
        /// </summary>
        protected void InitFrequency()
        {
            FunctionalBlock freq = manager?.Fblocks[FBRole.Freq];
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

        private void CloseShutters()
        {
            m_LaserShutter?.CloseNoCheck();
            m_RcShutter?.CloseNoCheck();
        }
    }
}
