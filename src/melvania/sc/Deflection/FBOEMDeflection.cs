/*
 * Wraps the mirror axis taken from the manager and registers itself as the raw deflection block.
 * It offers power, speed-up, stop and abort operations, each acting on that axis. Until
 * InitializeHardware sets the axis, these return quietly, except MirrorSpeedUp, which dereferences
 * it directly.
 */
using System;
using melvania.lib.Gen;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Lowest level Deflection functions
    /// </summary>
    public class FBOEMDeflection : AggregateFunctionalBlock, IDeflectionScan
    {
        protected bool m_Started;
        protected IMirrorAxis m_Mirror;
        private IEncoderData m_EncoderData;
        private double m_MirrorMarkHigh = -1;
        private double m_MirrorMarkLow = -1;

        public double MirrorMarkHigh
        {
            get { return m_MirrorMarkHigh; }
        }

        public virtual bool DetailedLog { get; set; }

        public double MirrorMarkLow
        {
            get { return m_MirrorMarkLow; }
        }

        public FBOEMDeflection()
        {
            InitInEmulationMode = true;
            InitOrder = 90;
            m_FBlockEnabled = true;
        }

        public IMirrorAxis MirrorAxis
        {
            get { return m_Mirror; }
        }

        public override bool CheckHardwarePresence()
        {
            FBHardwarePresent = true;
            return FBHardwarePresent;
        }

        public override void InitializeHardware()
        {
            m_Mirror = manager.GetMirrorAxis();
        }

        public override string name()
        {
            return Id;
        }

        public override string Id
        {
            get { return "OEMDeflectionA"; }
        }

        public IEncoderData MEncoderData
        {
            get { return m_EncoderData; }
            set { m_EncoderData = value; }
        }

        public override void Init()
        {
            manager.Fblocks.AddFunctionalBlock(FBRole.FB_RAW_DEFLECTION, this);
        }

        /// <summary>
        /// Makes up to four speed-up attempts, logging each failure, and throws
        /// ApplicationException after the fourth.
        /// </summary>
        public void MirrorSpeedUp(double speed)
        {
            for (var i = 1; i <= 4; i++)
            {
                if (m_Mirror.SpeedUp(speed))
                    return;
                Env.WriteLine("Mirror speed-up attempt {0} failed", i);
            }
            throw new ApplicationException("Failed to speed-up mirror");
        }

        /// <summary>
        /// Powers the mirror before spinning it to the scan's mirror speed; with no mirror it
        /// returns without error.
        /// </summary>
        public virtual void SpeedUp(ISphericalInfoProvider scaninfo)
        {
            if (m_Mirror == null)
                return;
            m_Mirror.PowerUp();
            MirrorSpeedUp(scaninfo.MirrorSpeed);
        }

        public virtual void AbortScan()
        {
            // Stops the mirror at once, then powers it down; with no mirror, PowerDown also does
            // nothing.
            if (MirrorAxis != null)
                MirrorAxis.EmergencyStop();
            PowerDown();
        }

        public virtual void StopScan()
        {
        }

        public virtual void StopMotorsWait()
        {
            if (m_Mirror != null)
                m_Mirror.StopWait();
        }

        public virtual void AzimuthSpeedUp(ISphericalInfoProvider scaninfo)
        {
        }

        public virtual void PowerDown()
        {
            if (m_Mirror != null)
                m_Mirror.PowerDown();
        }

        public virtual void PowerUp()
        {
            if (m_Mirror == null)
                return;
            // ResetCancel runs before PowerUp on every call.
            m_Mirror.ResetCancel();
            m_Mirror.PowerUp();
        }
    }
}
