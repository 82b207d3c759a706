/*
 * Drives a DSP motion controller for two axes, a mirror and an azimuth. It talks to the hardware
 * through a transport and protocol built on the digital communication module, or to a simulator in
 * emulation mode. SendMask is a 256-bit set of register numbers, held as eight 32-bit words that
 * map onto eight consecutive DSP registers. FBDspController.InitializeHardware binds the two axis
 * blocks, runs Reload to check or load firmware and write encoder circle sizes, then runs
 * SetConversion to build the unit factors. It then applies GlobalSetup and the send mask before
 * initializing each axis. All register traffic goes through Wreg and Rreg, which retry failed
 * accesses, and the Wrc/Rrc family adds unit conversion on top of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using melvania.lib.HWEnv;
using melvania.sc.DspInfo;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;
using norlania.lib.system;
using System.Threading;
using melvania.lib.Interfaces;
using melvania.sc.SurphBridge;

namespace melvania.sc.Deflection
{
    using melvania.lib.Gen;

    /// <summary>
    /// A register is stored at word r/32, bit r%32, so register 70 lands in word 2 at bit 6; whole
    /// words can be copied to and from the DSP mask registers unchanged.
    /// </summary>
    public class SendMask : IEnumerable<int>
    {
        /// <summary>
        /// Eight words of 32 bits cover register numbers 0 to 255, the same range CheckReg
        /// enforces.
        /// </summary>
        protected uint[] mask = new uint[8];

        public SendMask()
        {
        }

        public SendMask(IEnumerable<int> rs)
        {
            AddRegs(rs);
        }

        public SendMask(string s)
        {
            AddString(s);
        }

        /// <summary>
        /// Raw word access, used to copy whole words to and from the DSP; i must be 0 to 7 or the
        /// array access throws IndexOutOfRangeException.
        /// </summary>
        public uint this[int i]
        {
            get => mask[i];
            set => mask[i] = value;
        }

        protected void CheckReg(int n)
        {
            if (n < 0 || n > 255)
                throw new ArgumentOutOfRangeException("n", "DSP register number out of range");
        }

        public bool IsEmpty()
        {
            int n = mask.Length;
            for (int i = 0; i < n; i++)
                if (mask[i] != 0)
                    return false;
            return true;
        }

        protected static uint RegBit(int r)
        {
            return 1U << (r % 32);
        }

        protected static int RegWord(int r)
        {
            return r / 32;
        }

        public bool Contains(int r)
        {
            CheckReg(r);
            return (mask[RegWord(r)] & RegBit(r)) != 0;
        }

        public void Add(int r)
        {
            CheckReg(r);
            mask[RegWord(r)] |= RegBit(r);
        }

        public void Remove(int r)
        {
            CheckReg(r);
            mask[RegWord(r)] &= ~RegBit(r);
        }

        /// <summary>
        /// Yields set registers in ascending order, scanning each word from bit 0; r counts every
        /// bit position, so it always equals word*32+bit whether or not the bit is set.
        /// </summary>
        public IEnumerator<int> GetEnumerator()
        {
            int r = 0;
            for (int w = 0; w < 8; w++)
            {
                uint x = mask[w];
                uint m = 1;
                for (int i = 0; i < 32; i++)
                {
                    if ((x & m) != 0)
                        yield return r;
                    r++;
                    m <<= 1;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int[] RegsArray()
        {
            return this.ToArray();
        }

        public void AddRegs(IEnumerable<int> rs)
        {
            foreach (var r in rs)
                Add(r);
        }

        /// <summary>
        /// Names are split on whitespace and resolved through DspDesc.NameToReg; an unknown name
        /// throws, but registers added before it stay in the mask.
        /// </summary>
        public void AddString(string s)
        {
            foreach (var regName in s.Split())
            {
                int i;
                if (DspDesc.NameToReg(regName, out i))
                    Add(i);
                else
                    throw new ArgumentException(string.Format("{0}: invalid DSP register name", regName));
            }
        }

        /// <summary>
        /// Works like AddString but skips names that do not resolve, so a partly wrong string still
        /// yields its valid registers.
        /// </summary>
        public void AddStringSafe(string s)
        {
            foreach (var regName in s.Split())
            {
                int i;
                if (DspDesc.NameToReg(regName, out i))
                    Add(i);
            }
        }

        /// <summary>
        /// Produces space-separated register names in ascending register order, the same separator
        /// AddString splits on.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            foreach (int i in this)
            {
                if (s.Length > 0)
                    s.Append(" ");
                s.Append(DspDesc.RegName(i));
            }
            return s.ToString();
        }
    }

    /// <summary>
    /// The fixed Cv constants turn raw voltage and current readings into user units, while the
    /// per-axis Cv arrays are derived from encoder counts by SetConversion.
    /// </summary>
    public class FBDspController : AggregateFunctionalBlock
    {
        protected IMCBspModule digital;

        public RegisterDATCSR dat;

        /// <summary>
        /// When true, each Wreg, WregPair and SReset logs the value written, decoded through
        /// RegToStr.
        /// </summary>
        public bool TraceWreg = true;

        public const double CvV12 = 300000.0;
        public const double CvV20 = 155000.0;
        public const double CvCurrent = 512689.0;
        public const double CvCurrentM = 1352430.0;

        protected FBPower pwr;

        public DspTransport tr;

        public DspProtocol pr;

        public Dictionary<string, object> GlobalSetup;

        public FBDspMirrorBase Mirror;
        public FBDspAzimuthBase Azimuth;

        public DspControllerSim Sim;

        protected double[] CvSpeed;
        protected double[] CvAngle;
        protected double[] CvTime;

        public static string FirmwareName = "flmain_v004_047.b00";
        public static int FirmwareVersion = 4047;

        public static int FirmwareStartDelay = 4000;

        /// <summary>
        /// Read from configuration once, when the class is first used; when true, Reload always
        /// loads FirmwareName without checking the version in flash.
        /// </summary>
        public static bool FirmwareIgnoreFlash = AppConfig.GetBool("DspController.IgnoreFlash", false);

        public static bool EnableDump = AppConfig.GetBool("DspController.DumpRegisters", false);

        /// <summary>
        /// Whitespace-separated register names that InitialSendMask turns into the starting send
        /// mask; unknown names are skipped.
        /// </summary>
        public static string SendRegisters = AppConfig.GetString("DspController.SendRegisters", "");

        public double CvSpeed0 = 1, CvSpeed1 = 1, CvSpeed2 = 1;
        public double CvAngle0 = 1, CvAngle1 = 1, CvAngle2 = 1;
        /// <summary>
        /// Time factors indexed by DspDesc.MNum; SetConversion copies them into CvTime unchanged.
        /// </summary>
        public readonly double CvTime0 = 10000.0, CvTime1 = 500.0;

        /// <summary>
        /// Encoder counts per full circle; Reload overwrites them from the axis blocks before
        /// SetConversion derives the factors.
        /// </summary>
        public int EncM = 32768;
        public int EncA = 2368000;
        public int EncR = 622592;

        /// <summary>
        /// Builds the protocol over the transport and the transport over the digital module; the
        /// manager must already hold the power block and the communication module.
        /// </summary>
        public FBDspController()
        {
            pwr = manager.Fblocks[FBRole.FB_POWER] as FBPower;
            InitOrder = 45;
            digital = manager.GetCommunicationModule().m_digital;
            dat = digital.Registers.DATCSR;
            tr = new DspTransport(digital);
            pr = new DspProtocol(tr);
            InitInEmulationMode = true;
        }

        public override string name()
        {
            return "DspController";
        }

        public override string Id
        {
            get { return string.Format("DspController.{0}", pwr.Id); }
        }

        public override bool CheckHardwarePresence()
        {
            return true;
        }

        /// <summary>
        /// The getter reads the bit's SValue, while the setter writes its ForcedValue.
        /// </summary>
        public bool EnableDataPackets
        {
            get { return dat.BW63_Enable.SValue != 0; }
            set { dat.BW63_Enable.ForcedValue = (ushort)(value ? 1 : 0); }
        }

        /// <summary>
        /// Sends disable, then enable, to the power station; ReloadFromResource calls this before
        /// auto-baud and loading.
        /// </summary>
        public void Reset()
        {
            pwr.Station.SendCmd("PWR DSB", HWCore.CBUS_CMD.CBUS_PWR_DSB, 0, 0);
            pwr.Station.SendCmd("PWR ENB", HWCore.CBUS_CMD.CBUS_PWR_OUTENB, 0, 0);
        }

        public void MotorsOn()
        {
            pwr.Station.SendCmd("PWR MOT", HWCore.CBUS_CMD.CBUS_PWR_PWMENABLE, 6, 1);
        }

        public void MotorsOff()
        {
            pwr.Station.SendCmd("PWR MOT", HWCore.CBUS_CMD.CBUS_PWR_PWMENABLE, 6, 0);
        }

        /// <summary>
        /// The order matters: Reload reads encoder sizes from Mirror and Azimuth, SetConversion
        /// needs those sizes, and SetupRegister converts doubles with the factors SetConversion
        /// builds.
        /// </summary>
        public override void InitializeHardware()
        {
            HWEnv.WriteLine("InitializeHardware for {0}", name());

            if (HWDebugging.EmulationMode)
                Sim = new DspControllerSim();

            var azAxis = Scan.Modules.GetPanAxis();
            var mirAxis = Scan.Modules.GetMirrorAxis();
            Azimuth = azAxis as FBDspAzimuthBase;
            Mirror = mirAxis as FBDspMirrorBase;

            // Without both axis blocks of the expected types, nothing is loaded or configured and
            // neither axis is initialized.
            if (Azimuth == null || Mirror == null)
            {
                HWEnv.WriteLine("*****Wrong Axes in DSP InitializeHardware {0} {1}", azAxis, mirAxis);
                return;
            }

            Azimuth.Contr = this;
            Mirror.Contr = this;

            Reload();

            SetConversion();

            DumpRegisters("DspController: before setup");
            ShowErrors("before setup");

            InitialSendMask();

            // Each key must name a DspInfo.RG member or Enum.Parse throws; entries are applied in
            // dictionary enumeration order.
            if (GlobalSetup != null)
            {
                Int32 cc;
                foreach (var c in GlobalSetup)
                {
                    cc = (int)Enum.Parse(typeof(DspInfo.RG), c.Key);
                    SetupRegister(cc, c.Value);
                }
            }

            DumpRegisters("DspController: after setup");
            ShowErrors("after setup");

            Azimuth.DoInitializeHardware();
            Mirror.DoInitializeHardware();
        }

        /// <summary>
        /// Status and error are read first and then cleared, so each call reports only errors
        /// raised since the previous clear.
        /// </summary>
        public void ShowErrors(string msg)
        {
            HWEnv.WriteLine("DSP Controller: {0}", msg);
            var f = (GST)GStat();
            HWEnv.WriteLine("DSP: Global status: {0}", FBDspMotor.FlagsToStr(typeof(GST),(UInt32)f));
            HWEnv.WriteLine("DSP: Global error code {0}", ErrToStr(GError()));
            ClrErr();
        }

        /// <summary>
        /// Setup register, converting floating point values with the conversion factor of the register.
        /// </summary>
        public void SetupRegister(int r, object val)
        {
            int vl;

            // A boxed Int32 is written as raw DSP counts; any other value is unboxed as double, so
            // a boxed float or long throws InvalidCastException.
            if (val is Int32)
            {
                vl = (Int32)val;
            }
            else
            {
                vl = ConvToDsp(r, (double)val);
            }

            HWEnv.WriteLine("Dsp Setup: {0} ({1}) = {2}", DspDesc.RegName(r), r, vl);

            Wreg(r, vl);
        }

        public MotorModel MirrorSim
        {
            get { return Sim == null ? null : Sim.mir; }
        }

        public MotorModel AzimuthSim
        {
            get { return Sim == null ? null : Sim.az; }
        }

        /// <summary>
        /// Loading runs with divider 680 and 9-bit mode off; 9-bit mode is switched back on only
        /// after loading returns, so an exception from AutoBaud or loading leaves it off.
        /// </summary>
        public void ReloadFromResource(string name)
        {
            Reset();
            tr.SetDivider(680);
            tr.Set9BitMode(false);
            pr.AutoBaud();
            pr.LoadFromResource(name);
            tr.Set9BitMode(true);
        }

        /// <summary>
        /// Returns 0 when the read still fails after all retries, which Reload treats the same as
        /// no firmware in flash.
        /// </summary>
        public int GetFirmwareVersion()
        {
            int v = 0;
            try
            {
                v = Rreg((int)DspInfo.RG.VERSION);
            }
            catch
            {
                HWEnv.WriteLine("DSP: failed to read firmware version");
            }
            return v;
        }

        public void Reload()
        {
            // On hardware, Reload either loads FirmwareName directly, or boots flstart.b00, reads
            // the version and loads FirmwareName only when the version differs. Each load is
            // followed by a FirmwareStartDelay millisecond wait.
            if (!HWDebugging.EmulationMode)
            {
                if (FirmwareIgnoreFlash)
                {
                    ReloadFromResource(FirmwareName);
                    Thread.Sleep(FirmwareStartDelay);
                }
                else
                {
                    ReloadFromResource("flstart.b00");
                    Thread.Sleep(FirmwareStartDelay);
                    var v = GetFirmwareVersion();
                    if (v == 0)
                        HWEnv.WriteLine("DSP: firmware not found in flash memory");
                    else
                        HWEnv.WriteLine("DSP: found firmware v{0}.{1} in flash memory", v / 1000, v % 1000);
                    // Versions print as major.minor by splitting at 1000, so 4047 shows as v4.47.
                    HWEnv.WriteLine("DSP: required firmware v{0}.{1}", FirmwareVersion / 1000, FirmwareVersion % 1000);
                    if (v != FirmwareVersion)
                    {
                        ReloadFromResource(FirmwareName);
                        Thread.Sleep(FirmwareStartDelay);
                    }
                    else
                    {
                        HWEnv.WriteLine("DSP: using firmware in flash memory");
                    }
                }
                MotorsOn();
                ClrErr();
            }

            // Runs in emulation mode as well, so the simulator also receives ANGMAX; the azimuth
            // writes its input encoder circle, not EncA, to M1.
            if (Mirror != null)
            {
                EncM = Mirror.EncCircle;
                Wreg(M0(DspInfo.RM.ANGMAX), EncM);
            }

            if (Azimuth != null)
            {
                EncA = Azimuth.EncCircle;
                EncR = Azimuth.InputEncCircle;
                Wreg(M1(DspInfo.RM.ANGMAX), EncR);
            }

            SReset();
            ClrErr();
        }

        private string WregMessage(int addr, int val)
        {
            return string.Format(
                "DSP Write {0}({1}) = {2} (0x{2:X}) {3}", DspDesc.RegName(addr), addr, val, RegToStr(addr, val));
        }

        // write value to register
        public void Wreg(int addr, int val)
        {
            if (TraceWreg)
                HWEnv.WriteLine(WregMessage(addr, val));

            // Makes up to four attempts in all: failures 1 to 3 are logged and retried, and the
            // fourth rethrows. In emulation mode Sim must be set, which InitializeHardware does.
            var i = 0;
            while (true)
            {
                try
                {
                    if (!HWDebugging.EmulationMode)
                        pr.WriteRegister(addr, val);
                    else
                        Sim.Wreg(addr, val);
                    break;
                }
                catch (Exception)
                {
                    if (++i > 3)
                        throw;
                    HWEnv.WriteLine("Retry (attempt {0}) {1}", i, WregMessage(addr, val));
                }
            }
        }

        // read value from register
        public int Rreg(int addr)
        {
            var i = 0;
            while (true)
            {
                try
                {
                    // Uses the same retry rule as Wreg, four attempts before the exception
                    // propagates.
                    return !HWDebugging.EmulationMode ? pr.ReadRegister(addr) : Sim.Rreg(addr);
                }
                catch (Exception)
                {
                    if (++i > 3)
                        throw;
                    HWEnv.WriteLine("Retry (attempt {0}) DSP Read {1}({2})", i, DspDesc.RegName(addr), addr);
                }
            }
        }

        // write reg pair
        public void WregPair(int r, long v)
        {
            // The trace converts v back to user units with the pair factor.
            if (TraceWreg)
            {
                var ri = DspDesc.Info[r];
                var vc = v / RegPairFactor(r, ri);
                HWEnv.WriteLine(
                    "DSP Write Pair {0}({1}) = {2} (0x{2:X}) {3} {4}", DspDesc.RegName(r), r, v, vc,
                    DspDesc.GetUnit(ri));
            }
            // Writes the low word first to r, then the high word to r + 1; the casts keep the low
            // 32 bits of v and of v >> 32.
            Wreg(r, (int)v);
            Wreg(r + 1, (int)(v >> 32));
        }

        // read reg pair
        public long RregPair(int r)
        {
            // The high word is read first; the low word is masked to 32 bits so its sign does not
            // spread, e.g. high 0 and low -1 give 4294967295.
            var h = (long)Rreg(r + 1) << 32;
            var l = Rreg(r) & 0xffffffffL;
            return h + l;
        }

        public void WregPair(int r, double v)
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            WregPair(r, (long)Math.Round(v));
        }

        public void Wreg(int addr, double val)
        {
            Wreg(addr, (int)Math.Round(val));
        }

        /// <summary>
        /// These reinterpret the same 32 bits as unsigned or signed, e.g. -1 and 0xFFFFFFFF.
        /// </summary>
        public static UInt32 ToUint(int x)
        {
            return (UInt32)x;
        }

        public static int ToInt(UInt32 x)
        {
            return (Int32)x;
        }

        public void ClrErr()
        {
            Wreg((int)DspInfo.RG.G_CMD, (int)DspInfo.CMD.CLRERR);
        }

        public void SReset()
        {
            // Uses the same four-attempt retry as Wreg, but on hardware the command goes through
            // WriteRegisterNoAnswer instead of WriteRegister.
            if (TraceWreg)
                HWEnv.WriteLine(SResetMessage);
            var i = 0;
            while (true)
            {
                try
                {
                    if (!HWDebugging.EmulationMode)
                        pr.WriteRegisterNoAnswer((int)DspInfo.RG.G_CMD, (int)DspInfo.CMD.SRESET);
                    else
                        Sim.Wreg((int)DspInfo.RG.G_CMD, (int)DspInfo.CMD.SRESET);
                    break;
                }
                catch (Exception)
                {
                    if (++i > 3)
                        throw;
                    HWEnv.WriteLine("Retry (attempt {0}) {1}", i, SResetMessage);
                }
            }
        }

        /// <summary>
        /// Formats the SRESET command once per instance, as both its number and its enum name.
        /// </summary>
        private string SResetMessage = string.Format(
            "DSP Write {0}({1}) = {2} (0x{2:X}:{3})", "G_CMD", (int)DspInfo.RG.G_CMD, (int)DspInfo.CMD.SRESET, DspInfo.CMD.SRESET);


        public int GStat()
        {
            return Rreg((int)DspInfo.RG.STATUS);
        }

        public DspInfo.ERR GError()
        {
            return (DspInfo.ERR)Rreg((int)DspInfo.RG.ERROR);
        }

        public int M0(DspInfo.RM r)
        {
            // M0 and M1 accept 0 to 79, mapping to registers 20 to 99 and 100 to 179.
            if ((int)r < 0 || (int)r > 79)
                throw new ArgumentOutOfRangeException("r", "M0 register number out of range");
            return DspDesc.M0Base + (int)r;
        }

        public int M1(DspInfo.RM r)
        {
            if ((int)r < 0 || (int)r > 79)
                throw new ArgumentOutOfRangeException("r", "M1 register number out of range");
            return DspDesc.M1Base + (int)r;
        }

        public void CheckReg(int r)
        {
            if (r < 0 || r > 255)
                throw new ArgumentOutOfRangeException("r", "DSP register number out of range");
        }

        /// <summary>
        /// A pair occupies r and r + 1, so its first register can be at most 254.
        /// </summary>
        public void CheckRegPair(int r)
        {
            if (r < 0 || r > 254)
                throw new ArgumentOutOfRangeException("r", "DSP fist register of pair number out of range");
        }

        // set register value converted to DSP
        public void Wrc(int r, double v)
        {
            CheckReg(r);
            // Example: on an angle register with 32768/360 counts per degree, 90.0 becomes 8192.
            Wreg(r, ConvToDsp(r, v));
        }

        public void Wrc(DspInfo.RG r, double v)
        {
            Wrc((int)r, v);
        }

        // set register pair value converted to DSP
        public void WrcPair(int r, double v)
        {
            CheckRegPair(r);
            // The pair factor includes 2^32 for fraction registers; the product is rounded to a
            // 64-bit value and split over two registers.
            WregPair(r, v * RegPairFactor(r));
        }

        // get register value converted from DSP
        public double Rrc(int r)
        {
            CheckReg(r);
            return ConvFromDsp(r, Rreg(r));
        }

        public double Rrc(DspInfo.RG r)
        {
            return Rrc((int)r);
        }

        // get register  pair value converted from DSP
        public double RrcPair(int r)
        {
            CheckRegPair(r);
            var v = RregPair(r);
            // Divides the 64-bit raw value by the same pair factor that WrcPair multiplied by.
            return v / RegPairFactor(r);
        }

        // convert floating point user value to int32 DSP value
        public int ConvToDsp(int r, double v)
        {
            var rr = DspDesc.Info[r];
            var vv = v * Factor(rr);
            // Tolerance registers store the square of the scaled value times 1000, so 2.0 with
            // factor 1 becomes 4000; squaring drops the sign, so reading it back gives the
            // magnitude.
            if (DspDesc.IsTolerance(rr))
                vv = vv * vv * 1000;
            return (int)Math.Round(vv);
        }

        // convert int32 DSP value to floating point user value
        public double ConvFromDsp(int r, int v)
        {
            var rr = DspDesc.Info[r];
            var vv = (double)v;
            // Reverses ConvToDsp: 4000 on a tolerance register gives sqrt(4) = 2, which is then
            // divided by the factor (1 when the register has none).
            if (DspDesc.IsTolerance(rr))
                vv = Math.Sqrt(vv / 1000);
            return vv / Factor(rr);
        }

        public double RegFactor(int r)
        {
            return Factor(DspDesc.Info[r]);
        }

        public double RegPairFactor(int r, DspInfo.RI ri)
        {
            var f = Factor(ri);
            // The low word holds the fractional part: 0.5 with factor 1 becomes 2147483648, giving
            // low word 0x80000000 and high word 0.
            if (DspDesc.IsFraction(r))
                f *= 4294967296.0;
            return f;
        }

        public double RegPairFactor(int r)
        {
            return RegPairFactor(r, DspDesc.Info[r]);
        }

        // nonzero conv. factor
        // to be used to convert user values to DSP values
        public double Factor(DspInfo.RI ri)
        {
            // Zero becomes 1, so unitless registers pass through conversion unchanged and no
            // division by zero occurs.
            var f = FactorOrZero(ri);
            if (f == 0)
                f = 1.0;
            return f;
        }
        // returns 0 for unit-less registers
        // to be used to convert DSP values to user values
        public double FactorOrZero(DspInfo.RI ri)
        {
            // The Cv arrays are null until SetConversion runs, so angle, speed, acceleration and
            // time registers throw here before then.
            switch (DspDesc.Kind(ri))
            {
                case DspInfo.RI.Number:
                    return 0.0;
                case DspInfo.RI.Angle:
                    return CvAngle[DspDesc.AxisNum(ri)];
                case DspInfo.RI.Speed:
                case DspInfo.RI.Acceleration:
                    return CvSpeed[DspDesc.AxisNum(ri)];
                case DspInfo.RI.Time:
                    return CvTime[DspDesc.MNum(ri)];
                case DspInfo.RI.Current:
                    return CvCurrent;
                case DspInfo.RI.CurrentM:
                    return CvCurrentM;
                case DspInfo.RI.V12:
                    return CvV12;
                case DspInfo.RI.V20:
                    return CvV20;
                default:
                    // no factor: DSL codes, Tolerance, other
                    return 0.0;
            }
        }

        public void SetConversion()
        {
            // Example: EncM 32768 gives a mirror speed factor of 6.5536 counts per unit, and
            // 32768/360 gives about 91.02 counts per degree.
            CvSpeed0 = (double)EncM * (20.0 / 100000);
            // With the default counts, EncR 622592 gives a speed factor of 2490.368 and about
            // 1729.42 per degree, and EncA 2368000 gives 9472 and about 6577.78 per degree.
            CvSpeed1 = (double)EncR * (4.0 / 1000);
            CvSpeed2 = (double)EncA * (4.0 / 1000);

            CvAngle0 = (double)EncM / 360.0;
            CvAngle1 = (double)EncR / 360.0;
            CvAngle2 = (double)EncA / 360.0;

            // DspDesc.AxisNum indexes these arrays; they are replaced on each call, so rerunning
            // after new encoder sizes takes effect at once.
            CvSpeed = new double[] { CvSpeed0, CvSpeed1, CvSpeed2 };
            CvAngle = new double[] { CvAngle0, CvAngle1, CvAngle2 };
            CvTime = new double[] { CvTime0, CvTime1 };
        }

        public double Power12V()
        {
            // Raw readings are divided by fixed factors, so a raw 12V reading of 3600000 gives
            // 12.0.
            return Rreg((int)DspInfo.RG.V12) / CvV12;
        }

        public double Power20V()
        {
            return Rreg((int)DspInfo.RG.V20) / CvV20;
        }

        public double Current()
        {
            return Rreg((int)DspInfo.RG.CUR) / CvCurrent;
        }

        public void DumpRegisters(string msg = null)
        {
            // Does nothing unless DumpRegisters is enabled in configuration; a dump reads all 256
            // registers, each with retries.
            if (!EnableDump)
                return;
            if (msg != null)
                HWEnv.WriteLine(msg);
            DumpAllRegs();
        }

        public void DumpAllRegs()
        {
            // The loop runs to register 255; after a pair, r is advanced an extra step to skip the
            // high register.
            for (var r = 0; r < 256; r++)
            {
                if (DspDesc.IsPair(r))
                {
                    var h = Rreg(r + 1);
                    var l = Rreg(r);
                    long vh = h;
                    long vl = l;
                    long v = (vh << 32) + (vl & 0xffffffffL);
                    var ri = DspDesc.Info[r];
                    var vc = v / RegPairFactor(r, ri);
                    DumpReg(r, l, string.Format("{0} {1}", vc, DspDesc.GetUnit(ri)));
                    DumpReg(++r, h, "");
                }
                else
                {
                    DumpReg(r, Rreg(r), "");
                }
            }
        }

        public void DumpReg(int n, int v, string p = "")
        {
            HWEnv.WriteLine("{0}({1}) = {2} (0x{2:X}) {3}{4}", DspDesc.RegName(n), n, v, RegToStr(n, v), p);
        }

        public string RegToStr(int n, int v)
        {
            // Both halves of a pair return empty, since neither word alone holds the user value.
            if (DspDesc.IsPair(n) || DspDesc.IsPair(n - 1))
                return "";

            var ri = DspDesc.Info[n];
            var u = ToUint(v);
            switch (DspDesc.Kind(ri))
            {
                case DspInfo.RI.Number:
                    return "";
                case DspInfo.RI.CMD:
                    return Enum.GetName(typeof(DspInfo.CMD), u);
                case DspInfo.RI.GST:
                    return FBDspMotor.FlagsToStr(typeof(DspInfo.GST), u);
                case DspInfo.RI.ST:
                    return FBDspMotor.FlagsToStr(typeof(DspInfo.ST), u);
                case DspInfo.RI.AF:
                    return FBDspMotor.FlagsToStr(typeof(DspInfo.AF), u);
                case DspInfo.RI.ERR:
                    return ErrToStr((DspInfo.ERR)v);
                default:
                    // Uses FactorOrZero rather than Factor, so registers without a unit show no
                    // converted value.
                    var f = FactorOrZero(ri);
                    if (f == 0)
                        return "";
                    var w = (double)v;
                    if (DspDesc.IsTolerance(ri))
                        w = Math.Sqrt(w / 1000);
                    return string.Format("{0} {1}", w / f, DspDesc.GetUnit(ri));
            }
        }

        public string ErrToStr(DspInfo.ERR v)
        {
            string s;
            // Appends the description from DspDesc.ErrDesc when there is one; otherwise only the
            // enum name or number is shown.
            if (DspDesc.ErrDesc.TryGetValue(v, out s))
                return string.Format("{0}: {1}", v, s);
            return v.ToString();
        }

        public static int MaskReg(int i)
        {
            // Mask word i maps to register SENDMASK0 + i, eight registers in a row.
            return (int)DspInfo.RG.SENDMASK0 + i;
        }

        public SendMask GetSendMask()
        {
            var s = new SendMask();
            for (var i = 0; i < 8; i++)
                s[i] = ToUint(Rreg(MaskReg(i)));
            return s;
        }

        /// <summary>
        /// Writes all eight words, so registers absent from m are cleared on the DSP.
        /// </summary>
        public void SetSendMask(SendMask m)
        {
            for (var i = 0; i < 8; i++)
                Wreg(MaskReg(i), ToInt(m[i]));
        }

        /// <summary>
        /// ORs m into the DSP mask word by word, reading and rewriting only the words where m has
        /// bits set; nothing is cleared.
        /// </summary>
        public void AddSendMask(SendMask m)
        {
            for (var i = 0; i < 8; i++)
            {
                var x = m[i];
                if (x != 0)
                    Wreg(MaskReg(i), ToInt(ToUint(Rreg(MaskReg(i))) | x));
            }
        }

        public void InitialSendMask()
        {
            var m = new SendMask();
            m.AddStringSafe(SendRegisters);
            // With no recognized names, the DSP mask and the data packet flag are left untouched;
            // otherwise the new mask replaces the current one and data packets are turned on.
            if (m.IsEmpty())
                return;
            SetSendMask(m);
            EnableDataPackets = true;
        }

    }
}
