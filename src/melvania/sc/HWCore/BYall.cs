/*
 * Drives a USB-attached scanner board. It loads the board's main Xilinx microcode and its ADC-side
 * microcode, starts and stops the data stream, and defines several ADC register layouts. The
 * BY7XModuleBase constructor builds the USB link and the register set. Outside emulation, and with
 * the device ready, it then runs ReloadMicrocodeLoop, which asks the optional XilinxLoadHook
 * whether to reload and retries ReloadMicrocode up to eight times. ReloadMicrocode picks an image
 * by board version through the derived GetXilMicroCodeName and sends it with DownLoadXilinx.
 * BY7YModuleBase adds an ADC download that, on BY74_B boards, streams framed chunks built by
 * PrepareEP6Buffer over USB pipes.
 */
using System;
using System.Threading;
using System.Collections;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using System.IO;
using Header;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;


namespace melvania.sc.HWCore
{
    /// <summary>
    /// Lays out MAINCSR: CSL at bit 1, CHNLRANGE in the four bits from bit 3 (default 0x0f, all
    /// four set), write-only RESET at bit 7 set on, EMU in bits 8-9 (default 0), and read-only
    /// LOCK1 and LOCK2 at bits 10 and 11.
    /// </summary>
    public class MAINCSRBase : ADCRegister
    {
        public MAINCSRBase(ADCRegisters mm, UInt32 _offset)
            : base(mm, "MAINCSR", _offset)
        {
            CSL = new CSRBit(this, "CSL ", 1);
            CSL.SValue = 0;
            CHNLRANGE = new CSRField(this, "CHNLRANGE ", 3, 4);
            CHNLRANGE.SValue = 0x0f;
            RESET = new CSRBitWO(this, "RESET ", 7);
            RESET.SetOn();
            EMU = new CSRField(this, "EMU ", 8, 2);
            EMU.SValue = 0x0;
            LOCK1 = new CSRBitRO(this, "LOCK1 ", 10);
            LOCK2 = new CSRBitRO(this, "LOCK2 ", 11);
        }
        public CSRBit CSL;
        public CSRField CHNLRANGE;
        public CSRBitWO RESET;
        public CSRField EMU;
        public CSRBitRO LOCK1;
        public CSRBitRO LOCK2;

        /// <summary>
        /// Only writes a trace line when tracing is on; being virtual, derived registers can
        /// replace it.
        /// </summary>
        public virtual void Reload()
        {
            if (HWDebugging.Trace.trace)
                HWEnv.WriteLine(" Reload in " + FullName); 
        }
    }

    /// <summary>
    /// Shared base for the BY7X boards. Derived classes supply the register set and the microcode
    /// file name; this class handles microcode loading, stream start and stop, and ADC microcode
    /// download over the USB link held in m_usb.
    /// </summary>
    public abstract class BY7XModuleBase : BYModule {
        /// <summary>
        /// Filled by the derived CreateMCBspRegisters during this class's constructor and returned
        /// by Registers.
        /// </summary>
        protected MCBspRegistersBase m_Registers;
        private MCBspUSB m_MCBsp = null;
        public bool HardwareInitialized = false;

        private LVDSModule m_LVDS = null;

        /// <summary>
        /// Called from the base constructor before the derived constructor body runs, so an
        /// implementation must not rely on state that the derived constructor sets.
        /// </summary>
        protected abstract void CreateMCBspRegisters();
        #region ReloadMicrocode

        /// <summary>
        /// Set when StartDataStream finishes; StopDataStream clears it only on the FIFOCTR path.
        /// </summary>
        protected bool m_bIsoStarted = false;

        protected EmbUSB m_usb;
        /// <summary>
        /// Returns the same EmbUSB object as Emb.
        /// </summary>
        public override IEMB m_emb
        {
            get { return m_usb; }
        }
        /// <summary>
        /// Returns the resource name of the main Xilinx image. ReloadMicrocode calls it on each
        /// load attempt; the BY73C implementation also sets bFIFOCTR_Supported here.
        /// </summary>
        protected abstract string GetXilMicroCodeName();

        /// <summary>
        /// Set only by ReloadMicrocode after a successful download; once true, later
        /// ReloadMicrocode calls return true without downloading again.
        /// </summary>
        public bool MicrocodeLoaded
        {
            get;
            protected set;
        }

        /// <summary>
        /// Optional global hook that ReloadMicrocodeLoop calls with three values: whether the
        /// microcode already passes XilinxLoaded, the version high byte and the version low byte.
        /// Both version values are 0 when the microcode is not loaded or the read failed. Returning
        /// true lets the reload run; returning false skips it.
        /// </summary>
        public static Func<bool, UInt32,UInt32,bool> XilinxLoadHook;

        /// <summary>
        /// Static, so all instances share it; holds the timer value last sampled by
        /// StartDataStream.
        /// </summary>
        public static long LastGetTIM = 0;

        public virtual BY73Version MBoardVer
        {
            get { return m_BoardVer; }
        }

        /// <summary>
        /// Test should be fast and not disturb Xilinx state
        /// </summary>
        /// <returns></returns>
        public override bool XilinxLoaded()
        {
            // The && short-circuits, so the XTEST2 test runs only if the XTEST3and test passes;
            // both must pass to report loaded.
            return Registers.XTEST.Test(post_injector.TEST_t.XTEST3and) && Registers.XTEST.Test(post_injector.TEST_t.XTEST2);
        }

        /// <summary>
        /// Makes up to eight ReloadMicrocode attempts. A false return is retried silently. An
        /// exception logs the USB error count and the attempt number, and ends retrying at once if
        /// the device is no longer Ready. If no attempt succeeded, it throws outside emulation
        /// mode, so a failed load started by the constructor makes construction fail.
        /// </summary>
        protected void RunReloadMicrocodeLoop()
        {
            var ok = false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    ok = ReloadMicrocode();
                    if (ok)
                        break;
                }
                catch (Exception u)
                {
                    uint errors = 0;
                    // The USB status read has its own try, so a failure there only logs and the
                    // loop still continues to the next attempt.
                    try
                    {
                        errors = m_usb.Errors;
                        HWEnv.WriteLine("USB Error count {0} ", errors);
                        if (!m_usb.Ready)
                        {
                            HWEnv.WriteLine("Scanner Disconnected");
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        HWEnv.WriteLine("USB Error count read failed");
                    }

                    HWEnv.WriteErrorLine("ReloadMicrocode failed attempt{0} ", attempt);
                }
            }

            if (!ok && !HWDebugging.EmulationMode)
                throw new Exception("ReloadMicrocode failed");
        }
        /// <summary>
        /// Without a hook, hooked stays true, so a reload is attempted even when the microcode
        /// already tests as loaded. A hook can veto it. ReloadMicrocode itself returns early once
        /// MicrocodeLoaded is set.
        /// </summary>
        public void ReloadMicrocodeLoop()
        {
            HWEnv.WriteLine("Testing XilinxLoaded in {0}", GetType());
            var run = XilinxLoaded();
            var hooked = true;
            if (XilinxLoadHook != null)
            {
                uint version = 0, subversion = 0;
                // The version registers are read only when the test passed; any read failure is
                // swallowed and leaves both values at 0 for the hook.
                if (run)
                    try
                    {
                        version = Registers.VERnum.VERh.HValue;
                        subversion = Registers.VERnum.VERl.HValue;
                    }
                    catch {}
                hooked = XilinxLoadHook(run, version, subversion);
            }
            if (run)
            {
                HWEnv.WriteLine("BY7XX Xilinx Microcode Loaded");
                Cygnal.DumpAll();
            }
            else
            {
                HWEnv.WriteLine("BY7X Xilinx Not Loaded");
            }
            if (hooked)
            {
                RunReloadMicrocodeLoop();
            }


        }

        #endregion
        #region IteratorSynchronization
        /// <summary>
        /// Addresses to which StartDataStream sends the 0xfe command, one per element. The foreach
        /// casts each element to CBUS_A, so an element of any other type throws
        /// InvalidCastException.
        /// </summary>
        public ArrayList DataStream_A = new ArrayList();
        #endregion

        /// <summary>
        /// Order matters here. m_BoardVer must be set before ReloadMicrocodeLoop, because
        /// GetXilMicroCodeName reads the board version. CreateMCBspRegisters must run first too,
        /// because XilinxLoaded and the download read Registers.
        /// </summary>
        public BY7XModuleBase(BY73Version _ver, int _MaintCode)
            : base("BY73", _MaintCode)
        {
            m_usb = new EmbUSB();
            m_BoardVer = _ver;


            m_MCBsp = new MCBspUSB(m_emb);
            CreateMCBspRegisters();

            // In emulation, or with no ready USB device, nothing is loaded at construction and
            // MicrocodeLoaded stays false.
            if (!HWDebugging.EmulationMode && USBDevice.Instance.Ready)
            {
                ReloadMicrocodeLoop();

            }
        }

        /// <summary>
        /// temporary for emulation compatibility
        /// </summary>
        /// <returns></returns>
        public override bool InitializeHardware()
        {
            return base.InitializeHardware();
        }
        public override MCBspRegistersBase Registers
        {
            get { return m_Registers; }
        }
        /// <summary>
        /// Default 10; InitSignals writes it to isoTST in SequentialTest mode.
        /// </summary>
        private uint _DebugRate = 10;

        /// <summary>
        /// Default 0x100000 (1,048,576), passed to SetXferSize in InitSignals.
        /// </summary>
        protected uint _RSize = 0x100000;

        public override IMCBSPHelper MCBsp
        {
            get { return m_MCBsp; }
        }

        public override LVDSModule LVDS
        {
            get { return m_LVDS; }
            set { m_LVDS = value; }
        }

        public override uint DebugRate
        {
            get { return _DebugRate; }
            set { _DebugRate = value; }
        }

        public override uint RSize
        {
            get { return _RSize; }
            set { _RSize = value; }
        }

        public override bool IsoInProgress
        {
            get { return false; }
        }

        #region VersionControl

        /// <summary>
        /// All four version numbers are fixed at 0 for these boards.
        /// </summary>
        public override int ScannerVersionN
        {
            get { return 0; }
        }

        public override int FirmwireVersionN
        {
            get { return 0; }
        }

        public override int ControllerVersionN
        {
            get { return 0; }
        }

        public override int ScannerRevNumN
        {
            get { return 0; }
        }

        #endregion

        public override IEMB Emb
        {
            get { return m_usb; }
        }






        #region Iso_Start_Stop_Mode

        /// <summary>
        /// Converts counts to seconds by dividing by 250,000,000, treating TIM48 and PPS_TIM as
        /// counts of a 250 MHz clock. PPS_OFFSET is that time minus the PPS count: PPS_TIM =
        /// 750,000,000 with PPSCNT = 3 gives 3.0 - 3 = 0 s. ADCCORR is logged minus one, so 1.00002
        /// prints as about 0.00002.
        /// </summary>
        public void LOG_BY_COUNTERS()
        {
            BY_COUNTERS counters = GetCounters(); 
            HWEnv.WriteLine("Before start stream: *** SET OF BY7X TIMING COUNTERS ***");
            HWEnv.WriteLine("Master clock counter TIM48={0}=0x{0:X}={1} sec", counters.TIM48, counters.TIM48/250000000.0);
            HWEnv.WriteLine("PPS counter PPSCNT={0}; PPS_TIMESTAMP={1}={2} sec; PPS_OFFSET={3} sec", counters.PPSCNT, counters.PPS_TIM, counters.PPS_TIM/250000000.0, counters.PPS_TIM/250000000.0-counters.PPSCNT);
            HWEnv.WriteLine("ADC clock relative error ADCCORR-1={0}; T10MHZ={1}; TADC={2}", counters.ADCcorr-1, counters.T10MHZ, counters.TADC); 
            
        }


        /// <summary>
        /// Runs these steps in order: reset the LVDS statistics, snapshot the timer, run legacy
        /// InitSignals when FIFOCTR is unsupported, call OnIsoStartCall, release the FIFO pointer
        /// reset, queue the 0xfe command for each DataStream_A address, then configure CBUSCTR and
        /// enable the data paths in DATCSR. With EnableAdc false, the CBUS data path is on but the
        /// ADC path is off.
        /// </summary>
        public override void StartDataStream(bool EnableAdc = true)
        {
            Zero_LVDSstatisticsWork();
            LastGetTIM = GetTIM();
            LOG_BY_COUNTERS();
            HWEnv.WriteLine("Internal timer before start stream {0} {0:X}", LastGetTIM);
            HWEnv.Log.WriteLine("__________________StartDataStream");
            if (!bFIFOCTR_Supported)
                InitSignals();

            if (CommunicationModuleHelper.OnIsoStartCall != null)
                CommunicationModuleHelper.OnIsoStartCall();

            if (bFIFOCTR_Supported)
            {
                if (HWDebugging.Trace.VerifyRegisters)
                    VerifyRegisters("Prior To FIFOCTR.SetOff");
                // Clearing ZERPTR here is the counterpart of StopDataStream setting it.
                m_Registers.FIFOCTR.ZERPTR.SetOff();
                m_Registers.FIFOCTR.Sync();

            }
            
            // MODE is forced to 2 and then 1 before the commands are queued, and to 3 once CBUSCTR
            // is configured; VerifyRegisters expects 3.
            Registers.CBUSCTR.MODE.ForcedValue = 2;
            Registers.CBUSCTR.MODE.ForcedValue = 1;
            foreach (CBUS_A adr in DataStream_A)
            {
                HWEnv.Log.WriteLine("Starting DataStream for ADR {0}", adr);
                // Both data registers are reset for each address, so no field value carries over
                // from the previous command.
                Registers.CBUSXDAT1.Reset();
                Registers.CBUSXDAT2.Reset();
                Registers.CBUSXDAT1.CBUS_ADR.SValue = (UInt32)adr;
                Registers.CBUSXDAT1.CBUS_CMD.SValue = 0xfe;
                // CBUSXDAT1 (address and command) is synced before CBUSXDAT2 (both parameters 0).
                Registers.CBUSXDAT1.Sync();
                Registers.CBUSXDAT2.CBUS_P0.SValue = 0;
                Registers.CBUSXDAT2.CBUS_P1.SValue = 0;
                Registers.CBUSXDAT2.Sync();
            }

            Registers.CBUSCTR.PRESC.SValue = 0x02;
            Registers.CBUSCTR.DELAY.SValue = 0x1;
            Registers.CBUSCTR.Sync();
            Registers.CBUSCTR.MODE.ForcedValue = 3;
            if (EnableAdc)
                Registers.DATCSR.ADC_Enable.SetOn();
            else
                Registers.DATCSR.ADC_Enable.SetOff();
            Registers.DATCSR.CBUSD_Enable.SetOn();
            // All three DATCSR bits reach the hardware in the single Sync that follows.
            Registers.DATCSR.Xtim_Enable.SetOff();
            Registers.DATCSR.Sync();
            if (HWDebugging.Trace.VerifyRegisters)
                VerifyRegisters("After init in StartDataStream");
            if (HWDebugging.Trace.DumpSPIRegisters)
                MCBsp.DumpReg();

            LastGetTIM = GetTIM();
            LOG_BY_COUNTERS();
            HWEnv.WriteLine("Internal timer after start stream {0} {0:X}", LastGetTIM);
            // Set on both the legacy and the FIFOCTR paths.
            m_bIsoStarted = true;
            if (HWDebugging.Trace.VerifyRegisters)
                VerifyRegisters("After Stream started in StartDataStream");
            if (HWDebugging.Trace.DumpSPIRegisters)
                MCBsp.DumpReg();
        }


        /// <summary>
        /// Without FIFOCTR, the stream is stopped by writing 0 to isoGO, the flag InitSignals sets
        /// to 1 in SequentialTest mode. With FIFOCTR, ZERPTR is set and m_bIsoStarted is cleared.
        /// The timer and counters are logged before and after, and OnIsoStopCall runs last.
        /// </summary>
        public override void StopDataStream()
        {

            long stoptim = GetTIM();
            LOG_BY_COUNTERS();
            HWEnv.WriteLine("Internal timer before stop stream {0} {0:X}", stoptim);
            HWEnv.Log.WriteLine("_______________StopDataStream");
            if (!bFIFOCTR_Supported)
            {
                m_emb[EMB.isoGO] = 0;
            }
            else
            {
                if (HWDebugging.Trace.VerifyRegisters)
                    VerifyRegisters("Before Stream suspended in StopDataStream");
                if (HWDebugging.Trace.DumpSPIRegisters)
                    MCBsp.DumpReg();

                m_Registers.FIFOCTR.ZERPTR.SetOn();
                m_Registers.FIFOCTR.Sync();
                m_bIsoStarted = false;
            }
            stoptim = GetTIM();
            HWEnv.WriteLine("Internal timer after stop stream {0} {0:X}", stoptim);
            LOG_BY_COUNTERS();


            if (CommunicationModuleHelper.OnIsoStopCall != null)
                CommunicationModuleHelper.OnIsoStopCall();
        }

        /// <summary>
        /// Legacy stream setup, used when FIFOCTR is unsupported. In SequentialTest mode it writes
        /// DebugRate to isoTST first and sets isoGO to 1 last, after the transfer size is set and
        /// SDRAMinit is pulsed from 1 to 0.
        /// </summary>
        public override void InitSignals()
        {
            HWEnv.WriteLine("InitSignals");
            if (IsoMode == IsoType.SequentialTest)
                m_emb[EMB.isoTST] = DebugRate;

            // RSize is cast to int, so values above int.MaxValue wrap negative.
            USBDevice.Instance.USB.SetXferSize(130, (int)RSize);
            Registers.ISOCSR.SDRAMinit.ForcedValue = 1;
            Registers.ISOCSR.SDRAMinit.ForcedValue = 0;
            if (IsoMode == IsoType.SequentialTest)
                m_emb[EMB.isoGO] = 1;
        }
        #endregion

        #region Verification
        /// <summary>
        /// Only logs and never throws. It checks MODE == 3 and CBUSD_Enable == 1, the values
        /// StartDataStream writes near its end, so these checks can fail at the earlier "Prior To
        /// FIFOCTR.SetOff" call point. It then reports CBUSCTR, DATCSR and ISOCSR.
        /// </summary>
        public void VerifyRegisters(string _where)
        {
            bool bad = false;
            HWEnv.Log.WriteLine("---------------------------------------------------------------");
            HWEnv.Log.WriteLine("VerifyRegisters start at {0}", _where);
            if (m_Registers.CBUSCTR.MODE.HValue != 0x3)
            {
                bad = true;
                HWEnv.Log.WriteLine("CBUSCTR.MODE == 3 test failed");
            }
            if (m_Registers.DATCSR.CBUSD_Enable.HValue != 0x1)
            {
                bad = true;
                HWEnv.Log.WriteLine("DATCSR.CBUSD_Enable == 1 test failed");
            }
            m_Registers.CBUSCTR.ReportRegister();
            m_Registers.DATCSR.ReportRegister();
            m_Registers.ISOCSR.ReportRegister();
            HWEnv.Log.WriteLine("VerifyRegisters failed = {0} at {1}", bad, _where);
        }

        #endregion


        /// <summary>
        /// Initializes the hardware on demand, prepares the LVDS module and syncs the first two
        /// ASTRM registers before the base class produces the TimeStamp. m_LVDS must already be
        /// assigned through LVDS.
        /// </summary>
        public override TimeStamp PrepareForScan()
        {
            
            if (!HardwareInitialized)
            {
                HWEnv.WriteLine("{0}.PrepareForScan()  Hardware not Initialized", GetType());
                InitializeHardware();
            }
            
            m_LVDS.PrepareForScan();

            Registers.ASTRM[0].Sync();
            Registers.ASTRM[1].Sync();



            return base.PrepareForScan();
        }

        #region DownLoad_XilinxCode
        /// <summary>
        /// Makes up to eight DownloadADCMicrocode1 attempts and returns the last result; unlike the
        /// BY7Y version, it does not throw.
        /// </summary>
        public override bool DownloadADCMicrocode(byte[] XilCode, LVDSModule ba83)
        {

            var ok = false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                ok = DownloadADCMicrocode1(XilCode, ba83);
                if (ok)
                    break;
                HWEnv.WriteErrorLine("DownloadADCMicrocode1 failed attempt{0}", attempt);

            }
            return ok;

        }
        /// <summary>
        /// Pulses XIL_PROG with LoadEnable on, sends the image without its two trailing version
        /// bytes, drops LoadEnable and requires DONE == 1, then checks the ADC over SPI. SPI and
        /// EMB tracing are suspended during the send; restoreSPI makes PopTrace run once on both
        /// the normal and the exception path. A null image gives false, but the two SPI reads of
        /// 0x20 still run.
        /// </summary>
        private bool DownloadADCMicrocode1(byte[] XilCode, LVDSModule ba83)
        {
            var restoreSPI = false;
            try
            {
                bool ok = true;
                IMCBSPHelper aADCMcbspHost = MCBsp;
                if (XilCode != null)
                {
                    m_emb[EMB.MCBSPCSR] = 0x2e;

                    // CCLK divider 1 here; the BA87 path uses 4 on boards other than BY74_B.
                    Registers.ADCCMD.CCLK_Divider.SValue = 0x1;
                    Registers.ADCCMD.LoadEnable.SValue = 1;
                    Registers.ADCCMD.XIL_PROG.ForcedValue = 1;
                    Registers.ADCCMD.XIL_PROG.ForcedValue = 0;
                    // DONE is read before the send only for the log line.
                    var done = Registers.ADCCMD.DONE.HResult;
                    HWDebugging.PushTrace();
                    restoreSPI = true;
                    HWDebugging.Trace.SPItrace = false;
                    HWDebugging.Trace.EMBtrace = false;


                    // The last two image bytes hold the version, printed high.low: an image ending
                    // in bytes 7, 5 prints 005.007.
                    HWEnv.WriteLine(
                        $" ADC{done} XILINX microcode {XilCode[XilCode.Length - 1]:D3}.{XilCode[XilCode.Length - 2]:D3} download begins\r");
                    ok = ok && Registers.ADCDAT.SendPacketSwap(XilCode, (uint)(XilCode.Length - 2));

                    Registers.ADCCMD.LoadEnable.ForcedValue = 0;

                    ok = ok && Registers.ADCCMD.DONE.HResult == 0x1;
                    m_emb[EMB.MCBSPCSR] = 0x1a;

                    if (ok)
                    {
                        aADCMcbspHost.SpiRead(0xe0);
                        aADCMcbspHost.SpiWrite(0xe0, 0x2000);
                        aADCMcbspHost.SpiRead(0x3F);
                    }

                    // Writes 0x2080 to SPI register 0x20 and polls it up to 100 times until both
                    // bits of 0xC00 are set; a timeout fails the download. The poll runs even if
                    // the write reported failure.
                    if (ok)
                    {
                        ok = aADCMcbspHost.SpiWrite(0x20, 0x2080);
                        int timeout = 100;
                        int res = 0;
                        while (timeout > 0)
                        {
                            UInt16 rez = aADCMcbspHost.SpiRead(0x20);
                            res = rez;
                            if ((rez & 0xC00) == 0xC00)
                                break;
                            timeout--;
                        }

                        if ((timeout <= 0) || (res < 0))
                            ok = false;
                    }
                    if (ok)
                    {
                        // A final read of 0x3F that returns 0 or 0xFFFF counts as failure.
                        int lastRead = aADCMcbspHost.SpiRead(0x3F);
                        if (lastRead == 0 || lastRead == 0xFFFF)
                            ok = false;
                    }
                    if (ok)
                    {
                        HWEnv.WriteLine(" ADC XILINX microcode download completed");
                    }
                    else
                    {
                        HWEnv.WriteLine(" ADC XILINX microcode download FAILED");
                    }
                }
                else
                {
                    ok = false;
                }
                // These reads run on every path that does not throw, including the null-image
                // path.
                aADCMcbspHost.SpiRead(0x20);
                aADCMcbspHost.SpiRead(0x20);
                if (restoreSPI)
                    HWDebugging.PopTrace();
                if (ok)
                {
                    HWEnv.WriteLine(" ADC XILINX microcode downloaded successfully");
                }
                else
                {
                    HWEnv.WriteLine(" ADC XILINX microcode download FAILED");
                }
                return ok;

            }
            catch (Exception e)
            {
                if (restoreSPI)
                    HWDebugging.PopTrace();
                HWEnv.TraceError(e);
                return false;
            }
        }

        /// <summary>
        /// Loads the main image. It reads the file version from the last two bytes, logs the serial
        /// and model numbers, writes an unlock block at one FLASHADDR and the whole image (l bytes,
        /// version bytes included) at another, then requires bit 7 of the byte read with request
        /// 0x25. Finally, both hardware version bytes must lie in 1..254. Each step runs only if
        /// the previous one succeeded, and on success MCBSPCSR is set to 0x0c.
        /// </summary>
        private bool DownLoadXilinx(uint l, byte[] XilCode)
        {
            var ok = true;
            // l should equal XilCode.Length; below 2 the unsigned subtraction wraps and the
            // indexing throws, which ReloadMicrocode turns into false.
            uint maj = XilCode[l - 1], min = XilCode[l - 2];
            m_usb[EMB.CBUSXMT] = 0x2F7; //USB driver destroys command queue
            Thread.Sleep(100);
            uint SERNUM = m_usb[EMB.SERNUM];
            uint MODNUM = m_usb[EMB.MODNUM];
            HWEnv.WriteLine($" BY7X information SerialNumber={SERNUM}; ModelNumber={MODNUM}");
            HWEnv.WriteLine($" BY7X XILINX microcode v{maj:D3}_{min:D3} download begins");
            if (ok)
            {
                uint address = 0x5850_0000;
                m_usb[EMB.FLASHADDR] = address;
                byte[] unlock = { 0x55, 0x55, 0xaa, 0xaa, 0x0, 0xff, 0xaa, 0xaa };
                ok = ok && m_usb.USBAsync.USB.ControlWrite(0x20, 0x00, 0x00, (uint)unlock.Length, unlock);
            }
            if (ok)
            {
                uint address = 0x5857_0000;
                m_usb[EMB.FLASHADDR] = address;
                ok = ok && m_usb.USBAsync.USB.ControlWriteX(0x20, 0x00, 0x00, l, XilCode);
            }
            if (ok)
            {
                //Ожидание STATUS_REG_XILINX_LOAD
                var ba = new byte[1];
                ok = ok && m_usb.USBAsync.USB.ControlRead(0x25, 0, 0, (uint)ba.Length, ba);
                ok = ok && (ba[0] & 0x80) != 0;
            }

            if (ok)
            {
                // maj and min are replaced with the hardware values here, so the final log shows
                // what the board reports, not the file version.
                maj = Registers.VERnum.VERh.HValue;
                min = Registers.VERnum.VERl.HValue;
                // A value of 0 or 0xFF in either byte fails the load: VERh 0x4B with VERl 0x00
                // fails on the low byte.
                if (maj <= 0 || maj >= 0xff)
                    ok = false;
                if (min <= 0 || min >= 0xff)
                    ok = false;
            }

            if (ok)
                Emb[EMB.MCBSPCSR] = 0x0c;
            if (ok)
            {
                HWEnv.WriteLine($" BY7X XILINX microcode v{maj:D3}_{min:D3} download completed successfully");
            }
            else
            {
                HWEnv.WriteLine($" BY7X XILINX microcode v{maj:D3}_{min:D3} download FAILED");
            }

            return ok;
        }
        #endregion




        /// <summary>
        /// Serialized by lock(this). Returns false when the USB device is not Ready, and true at
        /// once if MicrocodeLoaded is set. GetXilMicroCodeName and ReadCodeResource run outside the
        /// try, so their exceptions reach RunReloadMicrocodeLoop, while download exceptions become
        /// a false return.
        /// </summary>
        public override bool ReloadMicrocode()
        {

            lock (this)
            {


                if (!USBDevice.Instance.Ready)
                    return false;

                if (MicrocodeLoaded)
                    return true;


                string filename = GetXilMicroCodeName();
                var XilCode = CommunicationModuleHelper.ReadCodeResource(filename);

                bool microcodedownloaded = false;
                try
                {
                    HWEnv.WriteLine(" Start downloading BY7X XIL microcode {0}", filename);
                    microcodedownloaded = DownLoadXilinx((uint)XilCode.Length, XilCode);

                    if (microcodedownloaded)
                    {
                        HWEnv.WriteLine(" BY7X EMB_SERNUM = {0} = 0x{0:x}", Emb[EMB.SSERNUM]);
                        // ABpol of AROTH entry 1 takes bit 1 of MaintCode: MaintCode 6 (binary
                        // 110) gives 1 and 5 (101) gives 0. This is skipped when AROTH is null.
                        if (Registers.AROTH != null) Registers.AROTH[1].ABpol.ForcedValue = (UInt16)((MaintCode >> 1) & 0x01);
                    }
                    else
                    {
                        HWEnv.WriteErrorLine("BY7X XIL Microcode download Failed");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    HWEnv.WriteErrorLine(" Exception during BY7X XIL Microcode download {0}", e.Message);
                    return false;
                }

                // Set only after a successful download, so any failure above leaves the next call
                // free to retry.
                MicrocodeLoaded = true;

                return true;
            }
        }

    }
    #region BY7Y StreamingVersion
    /// <summary>
    /// Replaces the ADC download with a single attempt that throws on failure and, on BY74_B
    /// boards, streams the image through USB pipes.
    /// </summary>
    public abstract class BY7YModuleBase : BY7XModuleBase
    {
        /// <summary>
        /// Pipe numbers for the BY74_B streaming download: WR carries the framed chunks and RD
        /// returns the 4-byte acknowledgement for each.
        /// </summary>
        private enum PIPE
        {
            DATA = 0x82,
            WR = 0x06,
            RD = 0x88
        }

        public BY7YModuleBase(BY73Version _ver, int _MaintCode)
            : base(_ver, _MaintCode)
        { }
        /// <summary>
        /// Requires a BA_BBUS_Module and throws ApplicationException for any other type. A failed
        /// download throws instead of returning false, so true is the only value returned.
        /// </summary>
        public override bool DownloadADCMicrocode(byte[] XilCode, LVDSModule ba87)
        {
            if (!(ba87 is BA_BBUS_Module)) 
                throw new ApplicationException($"Wrong LVDSModuleType in ModuleBY73C.DownloadADCMicrocode {ba87.GetType()}");
            var ok = false;
            {
                ok = DownloadADCMicrocodeBA87(XilCode, ba87);
                if (!ok)
                {
                    HWEnv.WriteErrorLine("DownloadADCMicrocode1 failed");
                    throw new Exception("DownloadADCMicrocode1 failed attempt");
                }
            }
            return true;
        }
        /// <summary>
        /// Boards other than BY74_B use SendPacketSwap with CCLK divider 4 and drop the two
        /// trailing version bytes. BY74_B uses divider 1 and sends the whole image, version bytes
        /// included, in chunks of up to 0x7D0 (2000) bytes, each acknowledged before the next. The
        /// BA87's own VERh must then lie in 1..254; VERl is not checked. McBspException is
        /// rethrown; any other exception is logged and gives false.
        /// </summary>
        private bool DownloadADCMicrocodeBA87(byte[] XilCode, LVDSModule ba87)
        {
            if (XilCode == null) return false;
            var ba87Module = ba87 as BA_BBUS_Module;
            if (ba87Module == null) throw new ApplicationException ($"Bad LVDS Module in BY73C. Expected BA87_C5/C7_Module, received {ba87.GetType()}");
            var ok = true;
            try
            {
                if (m_BoardVer != BY73Version.BY74_B)
                {
                    uint div = 4;
                    Registers.ADCCMD.CCLK_Divider.SValue = div;
                    Registers.ADCCMD.LoadEnable.ForcedValue = 1;
                    HWEnv.WriteLine($" ADC BA87 XILINX microcode {XilCode[XilCode.Length - 1]:D3}.{XilCode[XilCode.Length - 2]:D3} download begins\r");
                    ok = ok && Registers.ADCDAT.SendPacketSwap(XilCode, (uint)(XilCode.Length - 2));
                }
                else
                {
                    int len;
                    byte[] buff = new byte[0x7D0];
                    uint div = 1;
                    Registers.ADCCMD.CCLK_Divider.SValue = div;
                    Registers.ADCCMD.LoadEnable.ForcedValue = 1;
                    HWEnv.WriteLine($" ADC BA87 XILINX microcode {XilCode[XilCode.Length - 1]:D3}.{XilCode[XilCode.Length - 2]:D3} download begins via ep6\r");
                    len = 0x7D0;
                    // Each frame needs 6 bytes beyond the data: a 4-byte header and a 2-byte
                    // checksum.
                    byte[] Buffer = new byte[len + 6];
                    int offset = 0, cnt = 0;
                    int cnttemp;
                    // cnt numbers the chunks. Only its low 6 bits go into the header and are
                    // echoed in the reply, so the counter wraps every 64 chunks.
                    while (offset < XilCode.Length)
                    {
                        len = PrepareEP6Buffer(XilCode, len, offset, Buffer, cnt);
                        USBDevice.Instance.USB.WritePipe((byte)PIPE.WR, Buffer, len + 6, out cnttemp);
                        int rlen;
                        USBDevice.Instance.USB.ReadPipe((byte)PIPE.RD, buff, out rlen);
                        // A good reply is exactly 4 bytes. Bytes 0 and 1 echo header bytes 2 and 3
                        // (0 and 4), the low 6 bits of byte 2 match cnt, and byte 3 is 0. The
                        // write must also have sent all len + 6 bytes.
                        if (rlen != 4 || cnttemp != len + 6 || buff[3] != 0 || buff[0] != Buffer[2] ||
                            buff[1] != Buffer[3] || (buff[2] & 0x3F) != (cnt & 0x3F))
                        {
                            HWEnv.WriteLine($"BA87 stream error at {offset:X} written {cnttemp} of {len + 6} resplen = {rlen}");
                            if (rlen == 4)
                                HWEnv.WriteLine($": {buff[0]:X} {buff[1]:X} {buff[2]:X} {buff[3]:X}");
                            return false;
                        }
                        // offset advances by the padded length. Only the final chunk can be
                        // odd-sized, so its pad byte takes offset past the end and ends the loop.
                        offset += len;
                        cnt++;
                    }
                }    
                Registers.ADCCMD.LoadEnable.ForcedValue = 0;
                uint verh = ba87Module._RegistersCommon.VERnum.VERh.HValue, verl = ba87Module._RegistersCommon.VERnum.VERl.HValue;
                if (verh <= 0 || verh >= 0xff)
                    ok = false;

                if (ok)
                {
                    HWEnv.WriteLine($" ADC BA87 XILINX microcode downloaded successfully, VERh:{verh} VERl:{verl}");
                }
                else
                {
                    HWEnv.WriteLine(" ADC XILINX microcode download FAILED");
                }
                return ok;
            }
            catch(Exception e)
            {
                if (e is McBspException) throw e;
                HWEnv.TraceError(e);
                return false;
            }
        }
        /// <summary>
        /// Swaps each adjacent byte pair from first up to last; last &lt;= first means the whole
        /// array. With an odd range, the final pair reaches one byte past last, and past the array
        /// when last equals a.Length, which throws.
        /// </summary>
        private static void Swap2Byte(byte[] a, int first = 0, int last = 0) //Меняет местами байты в словах.
        {
            if (last <= first)
                last = a.Length;
            for (int i = first; i < last; i += 2)
            {
                byte tmp = a[i];
                a[i] = a[i + 1];
                a[i + 1] = tmp;
            }
        }

        /// <summary>
        /// Frames the bytes of source from offset into buff and returns the payload length rounded
        /// up to even. Header bytes 0-1 hold (length + 4) / 2, the frame's word count without the
        /// checksum, and byte 1 also carries the 6-bit chunk counter in bits 2-7. Bytes 2-3 are 0
        /// and 4. The payload is byte-swapped per word and followed by the checksum. Example, 0x7D0
        /// bytes: (0x7D0 + 4) / 2 = 0x3EA, so buff[0] = 0xEA and buff[1] = 3 + cnt * 4 for cnt
        /// below 64.
        /// </summary>
        public static int PrepareEP6Buffer(byte[] source, int length, int offset, byte[] buff, int cnt) // "Затворачивает" кусок прошивки для gpif загрузки в fx2
        {
            if (length > source.Length - offset) 
                length = source.Length - offset;
            int len = length;
            // An odd tail is padded: for 5 source bytes, length becomes 6, the 5 bytes are copied
            // and buff[9] is zeroed.
            if ((length & 0x01) != 0) 
                length++;
            buff[0] = (byte)(((length + 4) / 2) & 0xFF);
            // The word count's high part fits in bits 0-1 only while (length + 4) / 2 is below
            // 0x400, which holds for chunks up to 0x7D0.
            buff[1] = (byte)(((length + 4) / 2 >> 8) + ((cnt & 0x3F) << 2));
            buff[2] = 0;
            buff[3] = 4;
            int i;
            for (i = 0; i < len; i++)
                buff[i + 4] = source[offset + i];
            if (i == len && len < length)
                buff[length + 3] = 0;
            Swap2Byte(buff, 4, length + 4);
            ushort sum = 0;
            // Sums the header and payload as little-endian 16-bit words with wraparound. Storing
            // 0xffff - sum makes the header, payload and checksum total 0xFFFF modulo 65536.
            for (i = 0; i < (length + 4) / 2; i++)
            {
                sum += (ushort)(buff[2 * i] + (buff[2 * i + 1] << 8));
            }
            sum = (ushort)(0xffff - sum);
            buff[length + 4] = (byte)(sum & 0xff);
            buff[length + 5] = (byte)(sum >> 8);
            return length;
        }
    }

    #endregion
    /// <summary>
    /// Concrete BY73C board; only the BY73_C and BY73_T2 versions have microcode images here.
    /// </summary>
    public class BY73CModule : BY7YModuleBase
    {
        public override BY73Version MBoardVer => m_BoardVer;

        protected override string GetXilMicroCodeName()
        {
            string filename;
            // When bFIFOCTR_Present is set, choosing an image also turns on FIFOCTR mode, which
            // changes how StartDataStream and StopDataStream run. This code only ever sets the
            // flag, never clears it.
            bool postinjector=bFIFOCTR_Present;
            switch (MBoardVer)
            {
                case BY73Version.BY73_C:
                    filename = "BY73_D_v075_005.xil";
                    if (postinjector)
                        bFIFOCTR_Supported = true;
                    break;
                case BY73Version.BY73_T2:
                    filename = "BY73_D_v075_006.xil";
                    if (postinjector)
                        bFIFOCTR_Supported = true;
                    break;

                // The listed versions and any other value reach default and throw; ReloadMicrocode
                // lets this propagate to its retry loop.
                case BY73Version.BY7302:
                case BY73Version.BY73_T1:
                case BY73Version.BY73_TS:
                case BY73Version.BY73_T3:
                default:
                    throw new ApplicationException("Incompatible BY73 Board version in BY73C");
            }
            return filename;
        }

        protected override void CreateMCBspRegisters()
        {
            m_Registers = new MCBspRegistersBY(this, "MCBspRegisters", 4
             , false);
        }

        /// <summary>
        /// The base constructor has already set m_BoardVer before microcode loading; this
        /// assignment repeats it.
        /// </summary>
        public BY73CModule(BY73Version _ver, int _MaintCode) : base(_ver, _MaintCode)
        {
            m_BoardVer = _ver;
        }
    }
    #region LVDS01+23
    #region Registers
    /// <summary>
    /// VERh is bits 8-15 and VERl bits 0-7, so a raw 0x4B05 reads as VERh 0x4B and VERl 0x05. Both
    /// are read-only, and the download routines check them.
    /// </summary>
    public class RegisterVERnumADC : ADCRegister
    {
        public CSRFieldRO VERh;
        public CSRFieldRO VERl;
        public RegisterVERnumADC(ADCRegisters mm, string _name, int _offset)
            : base(mm, _name, (uint)_offset)
        {
            VERh = new CSRFieldRO(this, "VERh", 8, 8);
            VERl = new CSRFieldRO(this, "VERl", 0, 8);
        }
    }


    /// <summary>
    /// CLKCSRENABLE is at bit 15 (default 1), CLKCSRSYN at bit 14 (default 0), and Ratio in bits
    /// 0-13 (default 8, maximum 0x3FFF).
    /// </summary>
    public class RefDivider : ADCRegister
    {
        public CSRBit CLKCSRENABLE;
        public CSRBit CLKCSRSYN;
        public CSRField Ratio;
        public RefDivider(ADCRegisters mm, string _name, int _offset)
            : base(mm, _name, (uint)_offset)
        {
            CLKCSRENABLE = new CSRBit(this, "CLKCSRENABLE", 0x0F);
            CLKCSRENABLE.SValue = 1;
            CLKCSRSYN = new CSRBit(this, "CLKCSRSYN", 0xe);
            CLKCSRSYN.SValue = 0;
            Ratio = new CSRField(this, "Ratio", 0, 14, AccessMode.RW);
            Ratio.SValue = 8;
        }
    }


    /// <summary>
    /// DUMPCSR sits at offset 2 with these defaults: DECIMATOR 0x5f (7 bits, maximum 0x7f), ID 0xc0
    /// (8 bits from bit 7) and SNDCSRENB off. As a dump register, it throws on sync unless this set
    /// is Active.
    /// </summary>
    public class ADCDumpRegisters : ADCRegisters
    {
        public RegisterDUMPCSR DUMPCSR;
        public ADCDumpRegisters(LVDSModule _parent, string _name)
            : base(_parent, _name)
        {
            DUMPCSR = new RegisterDUMPCSR(this, "DUMPCSR", 2);
            DUMPCSR.DECIMATOR.SValue = 0x5f;
            DUMPCSR.ID.SValue = 0xc0;
            DUMPCSR.SNDCSRENB.SValue = 0;
        }
    }

    /// <summary>
    /// Syncs only while the parent register set is Active, and otherwise throws
    /// ApplicationException.
    /// </summary>
    public class ADCDumpRegister : ADCRegister
    {
        public ADCDumpRegister(ADCRegisters mm, string _id, UInt32 _offset)
            : base(mm, _id, _offset) { }
        /// <summary>
        /// attempt to write in Convolution mode will result in exception
        /// </summary>
        public override void _Sync()
        {
            if (!ParentSet.Active)
                throw new ApplicationException("Attempt to synchronize DUMP register while not in dump mode");
            base._Sync();
        }
    }

    public class RegisterDUMPCSR : ADCDumpRegister
    {
        public CSRField DECIMATOR;
        public CSRField ID;
        public CSRBit SNDCSRENB;
        public RegisterDUMPCSR(ADCRegisters mm, string _name, int _offset)
            : base(mm, _name, (uint)_offset)
        {
            DECIMATOR = new CSRField(this,
            "DECIMATOR", 0, 7);
            ID = new CSRField(this, "ID", 7, 8);
            SNDCSRENB = new CSRBit(this, "SNDCSRENB", 0xf);
        }
    }

    /// <summary>
    /// Applies the same Active check as ADCDumpRegister before syncing.
    /// </summary>
    public class ADCConvolutionRegister : ADCRegister
    {
        public ADCConvolutionRegister(ADCRegisters mm, string _id, int _offset)
            : base(mm, _id, (uint)_offset) { }

        /// <summary>
        /// attempt to write while in dump mode will result in exception
        /// </summary>
        public override void _Sync()
        {
            if (!ParentSet.Active)
                throw new ApplicationException("Attempt to synchronize Convolution register while in dump mode");
            base._Sync();
        }
    }

    /// <summary>
    /// DATAOUT and DATAIN overlay bits 0-15: writes go out through DATAOUT and reads come from
    /// DATAIN. Setting Value or ForcedValue writes at once through Dataout, and Sync does nothing
    /// because _Sync is empty.
    /// </summary>
    public class RegisterCNVDATA : ADCConvolutionRegister
    {
        public CSRField DATAOUT;
        public CSRField DATAIN;
        public RegisterCNVDATA(ADCRegisters mm, string _name, int _offset)
            : base(mm, _name, _offset)
        {
            DATAOUT = new CSRField(this, "DATAOUT", 0, 16, AccessMode.WO);
            DATAIN = new CSRField(this, "DATAIN", 0, 16, AccessMode.RO);
        }
        public UInt16 Value
        {
            set
            {
                DATAOUT.SValue = value;
                Dataout();
            }
            get
            {
                return (UInt16)DATAIN.HValue;
            }
        }
        /// <summary>
        /// For forced override dataout on "Write" command
        /// </summary>
        public UInt16 ForcedValue
        {
            set
            {
                DATAOUT.SValue = value;
                Dataout();
            }
        }
        //Data is written with Dataout(), not Sync()
        public override void _Sync() { }
        /// <summary>
        /// Sends the register's whole software value to its SPI offset. It throws when the parent
        /// set is not Active. Outside emulation, an SpiWrite failure is only reported with a stack
        /// trace and not thrown, so callers cannot detect it.
        /// </summary>
        public void Dataout()
        {
            bool ok = false;
            if (!ParentSet.Active)
                throw new ApplicationException(
                    "Attempt to synchronize Convolution register while not in dump mode");
            UInt16 _data = (UInt16)this.SValue();
            ok = parent.SpiWrite(SPIOffset, _data);
            if (!EmulationMode && !ok)
            {
                HWDebugging.DiagnosticMessage(string.Format("SpiWrite Returned failure in {0}", FullName));
                HWDebugging.DiagnosticMessage(new StackTrace().ToString());
            }
        }

    }
    #endregion
    #endregion
}
