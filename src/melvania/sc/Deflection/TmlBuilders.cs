/*
 * Builders create the functional blocks for a TML-driven mirror, a TML-driven pan and a passive
 * azimuth encoder axis. Each builder picks its encoder and block classes by whether hall emulation
 * is configured, and the TML blocks get parameters and their TML port copied onto them.
 * FBSphericalDeflection coordinates the pan and mirror axes it fetches from the manager's block
 * table. InitializeHardware must run before its other members are used. Some guard against a
 * missing axis, but MovePanTo, AzimuthPositioningAccuracy, UpdatePanZeroIndex and
 * StartAzimuthSector use m_Pan directly.
 */
using System;
using System.Collections;
using melvania.sc.FbBase;
using melvania.sc.FBScan;
using melvania.lib.Interfaces;
using melvania.sc.DspInfo;
using System.Text;
using melvania.sc.ScanLib;
using melvania.lib.LogCtrl;
using melvania.lib.HWEnv;
using melvania.sc.HWCore;
using melvania.sc.SurphBridge;

namespace melvania.sc.Deflection
{
    //
    // Base class for TML Pan
    // 
    public abstract class TmlPan : TmlBuilderBase
    {
        protected TmlPan(IModuleDescription _moddescr)
            : base(_moddescr)
        {
        }

        protected override string ParametersPath { get { return "TmlMotor_1_Parameters"; } }

        /// <summary>
        /// The base call runs first. The cast throws InvalidCastException unless fb is an
        /// FBTmlPanBase, and parameters that are not ITmlPanParameters raise an
        /// ApplicationException.
        /// </summary>
        public override void InitModuleParameters(IDeflectionParameters prm)
        {
            base.InitModuleParameters(prm);
            var fb = (FBTmlPanBase)this.fb;
            ITmlPanParameters arg = prm as ITmlPanParameters;
            if (arg == null)
                throw new ApplicationException("Wrong parameters in TmlPan");
            fb.TargetingSpeed = arg.TargetingSpeed;
            fb.ReturnSpeed = arg.ReturnSpeed;
            fb.GearBox = arg.GearBox;
            fb.CompletePass = arg.CompletePass;
            fb.TimeCorr = arg.TimeCorr;
            // The default speed starts out equal to the targeting speed.
            fb.defSpeed = arg.TargetingSpeed;
            fb.ReturnSpeed = arg.ReturnSpeed;
            fb.RotationAccuracy = arg.RotationAccuracy;

            // Each of the three setup tables becomes null when it is missing or holds no
            // recognized entries.
            fb.setup = GetTmlSetup(arg.TmlSetup);
            fb.setuppos = GetTmlSetup(arg.TmlSetupPos);
            fb.setupwork = GetTmlSetup(arg.TmlSetupWork);
        }

        /// <summary>
        /// Only keys starting with "TML_" are read, and the rest of the key is looked up by name,
        /// so "TML_KPP" maps to KPP. Unknown names come back as 0 and are skipped. Keys must be
        /// strings, and each value must unbox to int, or the loop throws. Entries follow Hashtable
        /// enumeration order.
        /// </summary>
        private TmlSetup[] GetTmlSetup(Hashtable ht)
        {
            if (ht != null)
            {
                ArrayList l = new ArrayList();
                string prefix = "TML_";
                int pflen = prefix.Length;
                foreach (string key in ht.Keys)
                {
                    if (!key.StartsWith(prefix)) continue;
                    TmlParam par = TmlSetup.ParamByName(key.Substring(pflen));
                    if (par != 0)
                    {
                        l.Add(new TmlSetup(par, (int)ht[key]));
                    }
                }
                // An empty list gives null rather than an empty array.
                if (0 < l.Count)
                {
                    return (TmlSetup[])l.ToArray(typeof(TmlSetup));
                }
            }
            return null;
        }
    }

    // 
    // Class to set up TML controlled motor for the Mirror
    // 
    public class TmlMotor_0 : TmlMirror
    {
        public TmlMotor_0(IModuleDescription _moddescr) : base(_moddescr) { }

        /// <summary>
        /// Copies only the parking-enable flag; all other mirror settings come from the base.
        /// </summary>
        public override void InitModuleParameters(IDeflectionParameters prm)
        {
            base.InitModuleParameters(prm);
            var fb = (FBTmlMirrorBase)this.fb;
            ITmlMirrorParameters arg = prm as ITmlMirrorParameters;
            if (arg == null)
                throw new ApplicationException("Bad TmlMirrorParameters in TmlMotor_0");
            fb.bMirrorDown = arg.bMirrorDown;
        }

        /// <summary>
        /// The hall-emulation branch fails if HallEmulationCodePresent is false. The check comes
        /// after the encoder is configured but before a block exists, so fb stays unset. The TML
        /// port is set on whichever block was built.
        /// </summary>
        protected override void CreateFunctionalBlock()
        {
            FBTmlMotor fb = null;
            EncPar.Name = "Mirror";
            EncPar.Channel = MirrorAxisChannel; // Hall sensor
            if(TmlPar.HallEmulationPresent)
            {
                var enc = new XilBYEncoderAxisHE(EncPar);
                enc.MagneticOffset = (ushort)TmlPar.HallEmulationOffset;
                enc.SSEL_Code = (ushort)TmlPar.HallEmulationCode;
                if(!TmlPar.HallEmulationCodePresent)
                    throw new ApplicationException("Hall Emulation Code not provided in rpr for Mirror Encoder");
                fb = new FBTmlMirrorHE(module, enc);
            }
            else
            {
                var enc = new XilBYEncoderAxis(EncPar) as IEncoder;
                fb = new FBTmlMirrorSIGNUM(module, enc);
            }
            this.fb = fb;
            fb.Tml.TmlPort = TmlPar.TmlPort;
        }
    }

    // 
    // Class to set up TML controlled motor for the PAN
    // 
    public class TmlMotor_1 : TmlPan
    {
        /// <summary>
        /// With hall emulation, the input encoder sits on channel 4; the output encoder uses
        /// channel 1 in both modes.
        /// </summary>
        private const int PanInputAxisChannel  = 4;
        private const int PanOutputAxisChannel = 1;

        public TmlMotor_1(IModuleDescription _moddescr) : base(_moddescr) { }

        protected override string ParametersPath { get { return "TmlMotor_1_Parameters"; } }

        /// <summary>
        /// Without hall emulation, a single output encoder with FIFO enabled feeds FBTmlPanFull.
        /// With hall emulation, the output encoder is built first, and EncPar is then replaced to
        /// describe the input encoder for FBTmlPanHE.
        /// </summary>
        protected override void CreateFunctionalBlock()
        {
            FBTmlPanBase fb = null;
            ITmlPanParameters tmlpargs = (ITmlPanParameters)TmlPar;

            if (!TmlPar.HallEmulationPresent) // Full encoder
            {
                EncPar.Name = "Azimuth";
                EncPar.Channel = PanOutputAxisChannel; // Full encoder
                EncPar.EnableIndex = false;    // No index reset!
                EncPar.DataPacketsP = true; // Enable FIFO
                var enc = new XilBYEncoderAxis(EncPar);
                fb = new FBTmlPanFull(module, enc);
            }
            else                  // Hall & Output
            {
                // Output encoder
                EncPar.Name = "AzimuthOutput";
                EncPar.Channel = PanOutputAxisChannel;
                // Saving communication module selected by external (legacy) code
                var com = EncPar.CommunicationModule;
                EncPar.EnableIndex = false;    // No index reset!
                IEncoder outputenc = new XilBYEncoderAxis(EncPar);

                // The output encoder is already constructed, so every assignment from here on
                // affects only the input encoder's parameters.
                EncPar = new CommonEncoderParameters();
                // input axis must have InputAxisEncoderCount
                if (!tmlpargs.InputAxisEncoderCountSpecified)
                    throw new ApplicationException("No InputAxisEncoderCount specified for Hall Emulation in PAN");
                EncPar.EncCircle = (uint)tmlpargs.InputAxisEncoderCount;

                EncPar.Channel = PanInputAxisChannel;
                EncPar.Name = "AzimuthInput";
                EncPar.SecondaryEncoderEnabled = false;
                EncPar.DataPacketsP = true;    // Enable FIFO
                EncPar.EnableIndex = true;
                EncPar.GearBox = (uint)tmlpargs.GearBox;
                EncPar.XilDivider = 0;
                // A divider of 1 keeps the uint division below exact and nonzero.
                EncPar.EncoderDivider = 1;
                // Input-axis counts per output turn. For example, GearBox 50 and EncCircle 4096
                // with divider 1 give 204800.
                EncPar.TmlCircle = EncPar.GearBox * EncPar.EncCircle / EncPar.EncoderDivider;
                EncPar.CommunicationModule = com;

                var input = new XilBYEncoderAxisHE(EncPar);
                input.MagneticOffset = (ushort)TmlPar.HallEmulationOffset;
                input.SSEL_Code = (ushort)TmlPar.HallEmulationCode;
                // The output encoder is passed as IEncoderSF through an "as" cast, which yields
                // null if it does not implement that interface.
                fb = new FBTmlPanHE(module, input, outputenc as IEncoderSF);
            }
            this.fb = fb;
            fb.Tml.TmlPort = TmlPar.TmlPort;
        }
    }

    //
    // Class to set up Encoder Axis as DataPacket and SecondaryAxis with ADC channel
    //
    public class PassiveAxis_1 : EncoderAxisBuilder 
    {
        private const int PanOutputAxisChannel = 1;

        public PassiveAxis_1(IModuleDescription _moddescr) : base(_moddescr) { }

        /// <summary>
        /// Ignores prm and reads the encoder parameters from the module description. It takes the
        /// digital communication module and builds the block right away.
        /// </summary>
        public override void InitModuleParameters(IDeflectionParameters prm)
        {
            IEncoderParameters encprm = ((IDeflectionModuleDescription)ModuleDescription).EncoderParameters;
            if (encprm == null)
                throw new ApplicationException("Wrong parameters in EncoderAxis Builder");

            IMCBspModule mc = manager.GetCommunicationModule().m_digital;
            ExtractEncoderParameters(mc, encprm);
            CreateFunctionalBlock();
        }

        protected void ExtractEncoderParameters(IMCBspModule mc, IEncoderParameters _prm)
        {  
            EncPar = new EncoderParametersSetter(_prm);
            EncPar.CommunicationModule = mc;
        }

        protected override string ParametersPath { get { return "PassiveAxis_1_Parameters"; } }
        /// <summary>
        /// Unlike the pan's output encoder on the same channel, this axis enables index reset.
        /// </summary>
        protected void CreateFunctionalBlock()
        {
            // We use EncoderDIV_1 for Azimuth encoder
            EncPar.Channel = PanOutputAxisChannel;
            EncPar.EnableIndex = true;
            EncPar.Name = "AzimuthPassive";
            EncPar.XilDivider = 0;
            EncPar.EncoderDivider = 1;
            IEncoder enc = new XilBYEncoderAxis(EncPar);
            fb = new FBPassiveAzimuthAxis(module, enc);
        }
    }

    // OEM Spherical Deflection without Hardware-specific code (DSP)
    public class FBSphericalDeflection : FBOEMDeflection, IDeflectionSpherical
    {
        /// <summary>
        /// Stays null until InitializeHardware finds an IAzimuthAxis under the Pan role.
        /// </summary>
        protected IAzimuthAxis m_Pan = null;

        #region IDeflectionSpherical
        public IAzimuthAxis PanAxis { get { return m_Pan; } }
        #endregion

        public FBSphericalDeflection()
        {
        }

        public override bool CheckHardwarePresence()
        {
            FBHardwarePresent = true;
            return FBHardwarePresent;
        }

        /// <summary>
        /// The "as" casts leave a field null when the role is missing or has another type.
        /// </summary>
        public override void InitializeHardware()
        {
            m_Pan = manager.Fblocks[FBRole.Pan] as IAzimuthAxis;
            m_Mirror = manager.Fblocks[FBRole.Mirror] as IMirrorAxis;
        }

        public override string name() { return Id; }

        public override string Id { get { return "SphericalDeflection"; } }

        /// <summary>
        /// Both axes are emergency-stopped before power-down, and only then awaited, mirror first.
        /// </summary>
        public override void AbortScan()
        {
            if (PanAxis != null)    PanAxis.EmergencyStop();
            if (MirrorAxis != null) MirrorAxis.EmergencyStop();
            PowerDown();

            if (MirrorAxis != null) MirrorAxis.StopWait();
            if (PanAxis != null)    PanAxis.StopWait();
            m_Started = false;
        }

        /// <summary>
        /// Only the pan gets a Stop command; the mirror is just awaited. Power-down follows once
        /// both have stopped.
        /// </summary>
        public override void StopScan()
        {
            if (PanAxis != null)    PanAxis.Stop();
            if (MirrorAxis != null) MirrorAxis.StopWait();
            if (PanAxis != null)    PanAxis.StopWait();

            PowerDown();
            m_Started = false;
        }

        public double AzimuthPositioningAccuracy { get { return m_Pan.AzimuthPositioningAccuracy; } set { m_Pan.AzimuthPositioningAccuracy = value; } }
        public bool MovePanTo(double _ang) { return m_Pan.MovePanTo(_ang); }

        bool fDetailedLog = false;
        /// <summary>
        /// Propagates the flag to whichever axes are present.
        /// </summary>
        public override bool DetailedLog
        {
            get { return fDetailedLog; }
            set
            {
                fDetailedLog = value;
                if (m_Mirror != null)   m_Mirror.DetailedLog = value;
                if (m_Pan != null)      m_Pan.DetailedLog = value;
            }
        }

        /// <summary>
        /// Somewhat stupid method that sets Azimuth zero to accidential point
        /// </summary>
        public void UpdatePanZeroIndex()
        {
            // The MROT reading is used only for the log line. For example, 1024 counts on a
            // 4096-count circle logs 90 degrees.
            uint mrot = m_Pan.AzimuthOutputEncoder.MROT();
            double deg = mrot * 360.0 / m_Pan.OutputEncCircle;
            m_Pan.SetZeroPositionEx();
            double zeropanindex = m_Pan.GetZeroPanIndex();
            // A zero index of -500 or below is treated as 0.
            if (zeropanindex <= -500)
            {
                zeropanindex = 0.0;
            }
            // Scales degrees so that 360 maps to 0x10000000; 90 degrees becomes 67108864. The log
            // line converts the value back to degrees and prints the call stack.
            MEncoderData.ZeroPanIndex = (int)(zeropanindex * 0x10000000 / 360);
            HWEnv.WriteLine("Azimuth Index set (1) to: {0:F5}deg  MROT {1:F5} deg", MEncoderData.ZeroPanIndex / ((double)0x10000000 / 360), deg);
            HWEnv.WriteLine("\t{0}", new System.Diagnostics.StackTrace(true));
        }

        public override void PowerDown()
        {
            if (m_Pan != null)      m_Pan.PowerDown();
            if (m_Mirror != null)   m_Mirror.PowerDown();
            m_Started = false;
        }

        /// <summary>
        /// The laser is idled and checked for invisibility before either axis is stopped. Both axes
        /// get Stop first, then are awaited mirror first.
        /// </summary>
        public override void StopMotorsWait()
        {
            var modLaser = Scan.Modules.GetlaserAggregate();
            modLaser.LaserIdle();
            modLaser.LaserCheckInvisible();
            if (PanAxis != null)    PanAxis.Stop();
            if (MirrorAxis != null) MirrorAxis.Stop();

            if (MirrorAxis != null) MirrorAxis.StopWait();
            if (PanAxis != null)    PanAxis.StopWait();
        }

        /// <summary>
        /// The pan powers up and clears its cancel state before the base PowerUp runs.
        /// </summary>
        public override void PowerUp()
        {
            if (m_Pan != null)
            {
                m_Pan.PowerUp();
                m_Pan.ResetCancel();
            }
            base.PowerUp();
            m_Started = false;
        }

        /// <summary>
        /// Returns quietly without a pan, and powers the pan up before spinning it to the scan's
        /// pan speed. The overload below does not power up and throws when no pan exists.
        /// </summary>
        public override void AzimuthSpeedUp(ISphericalInfoProvider scaninfo)
        {
            if (m_Pan == null) return;
            m_Pan.PowerUp();
            m_Pan.SpeedUp(scaninfo.PanSpeed, m_Pan.AccelerationRps);
        }

        public void AzimuthSpeedUp(double speed)
        {
            if (m_Pan != null)
            {
                m_Pan.SpeedUp(speed, m_Pan.AccelerationRps);
            }
            else
            {
                throw new ApplicationException("Attempt to start azimuth without Azimuth initialized");
            }
        }
        /// <summary>
        /// Spins the mirror up first when present, then moves the pan by relAngle at the scan's pan
        /// speed and marks the scan started.
        /// </summary>
        public void StartAzimuthSector(ISphericalInfoProvider scaninfo, double relAngle)
        {
            if (m_Mirror != null)
              MirrorSpeedUp(scaninfo.MirrorSpeed);
            m_Pan.StartAzimuthRelative(relAngle, scaninfo.PanSpeed, m_Pan.AccelerationRps);
            m_Started = true;
        }

        public void StopPass(ISphericalInfoProvider scaninfo)
        {
        }
    }
}
