/*
 * Base for a BY communication module. Subclasses supply the register map, the SPI helper, the EMB
 * words and the data-stream control, and this class builds counter reads on top of Registers.
 * Every counter read goes through MCBspRegistersBase.ReadCounter, which assembles consecutive
 * 16-bit register words into one value.
 */
namespace melvania.sc.HWCore
{
    /// <summary>
    /// A BY communication module: the USB board that holds the main FPGA, its register map and
    /// the ISO data stream.
    /// </summary>
    public abstract class BYModule : ModuleBase, IMCBspModule, ICommunicationModule
    {
        protected BY73Version m_BoardVer;
        protected bool bFIFOCTR_Supported;
        protected bool bFIFOCTR_Present = true;
        /// <summary>
        /// Streams run in normal ISO mode unless this is changed.
        /// </summary>
        public IsoType IsoMode = IsoType.Normal;

        protected BYModule(string name, int maintCode)
            : base(name, maintCode)
        {
        }

        public abstract IEMB m_emb { get; }
        public abstract IEMB Emb { get; }
        public abstract MCBspRegistersBase Registers { get; }
        public abstract IMCBSPHelper MCBsp { get; }
        public abstract LVDSModule LVDS { get; set; }
        public abstract uint DebugRate { get; set; }
        public abstract uint RSize { get; set; }
        public abstract bool IsoInProgress { get; }
        public abstract int ScannerVersionN { get; }
        public abstract int FirmwireVersionN { get; }
        public abstract int ControllerVersionN { get; }
        public abstract int ScannerRevNumN { get; }

        public abstract bool XilinxLoaded();
        public abstract void StartDataStream(bool EnableAdc = true);
        public abstract void StopDataStream();
        public abstract void InitSignals();
        public abstract bool DownloadADCMicrocode(byte[] XilCode, LVDSModule lvds);
        public abstract bool ReloadMicrocode();

        /// <summary>
        /// Clears the LVDS link error counter.
        /// </summary>
        public void Zero_LVDSstatisticsWork()
        {
            // Sync writes the register's soft values to the device, so the cleared counter reaches
            // hardware only through this second call.
            Registers.LVDSSTAT.Reset();
            Registers.LVDSSTAT.Sync();
        }

        /// <summary>
        /// The 48-bit master clock counter.
        /// </summary>
        public long GetTIM()
        {
            // Three words give the 48 bits; the low word sits at TIM48Offset.
            return Registers.ReadCounter(MCBspRegistersBase.TIM48Offset, 3);
        }

        public BY_COUNTERS GetCounters()
        {
            // Each counter is read with its own SPI reads, so the values do not come from a single
            // snapshot.
            var r = Registers;
            var c = new BY_COUNTERS
            {
                TIM48 = r.ReadCounter(MCBspRegistersBase.TIM48Offset, 3),
                PPSCNT = r.ReadCounter(MCBspRegistersBase.PPSCNTOffset, 1),
                PPS_TIM = r.ReadCounter(MCBspRegistersBase.PPSTIMOffset, 3),
                T10MHZ = r.ReadCounter(MCBspRegistersBase.T10MHZOffset, 2),
                TADC = r.ReadCounter(MCBspRegistersBase.TADCOffset, 2)
            };
            // ADCcorr is the ratio of ADC clock counts to 10 MHz counts, and it falls back to 1.0
            // when there are no 10 MHz counts, so nothing is divided by zero. For example, TADC
            // 20000 over T10MHZ 10000 gives 2.0.
            c.ADCcorr = c.T10MHZ == 0 ? 1.0 : (double)c.TADC / c.T10MHZ;
            return c;
        }
    }
}
