/*
 * Declares the BY register map. Nested register classes give each register's bit fields, and the
 * constructor places the registers at fixed SPI offsets 0x00 through 0x09 and 0x15, while
 * subclasses add the stream registers. All register I/O goes through SpiWrite and SpiRead, which
 * pass offsets unchanged to the owner's McBSP helper, so the owner's MCBsp must be available
 * before any Sync or read. ReadCounter builds multi-word counters from consecutive registers and
 * reads the highest word first.
 */
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The register map of a communication module (BY board), reached through its McBSP SPI port.
    /// Building it does no I/O, so the map exists in emulation too.
    /// </summary>
    public class MCBspRegistersBase : ADCRegisters
    {
        /// <summary>
        /// CBUS control: MODE is bits 0-1, PRESC bits 2-9 and DELAY bits 10-15, which together fill
        /// all 16 bits.
        /// </summary>
        public class RegisterCBUSCTR : ADCRegister
        {
            public CSRField MODE, PRESC, DELAY;

            public RegisterCBUSCTR(ADCRegisters mm, uint offset) : base(mm, "CBUSCTR", offset)
            {
                MODE = new CSRField(this, "MODE", 0, 2);
                PRESC = new CSRField(this, "PRESC", 2, 8);
                DELAY = new CSRField(this, "DELAY", 10, 6);
            }
        }

        /// <summary>
        /// First CBUS frame word, with the command in the low byte and the station address in the
        /// high byte.
        /// </summary>
        public class RegisterCBUSXDAT1 : ADCRegister
        {
            public CSRField CBUS_CMD, CBUS_ADR;

            public RegisterCBUSXDAT1(ADCRegisters mm, uint offset) : base(mm, "CBUSXDAT1", offset)
            {
                CBUS_CMD = new CSRField(this, "CBUS_CMD", 0, 8);
                CBUS_ADR = new CSRField(this, "CBUS_ADR", 8, 8);
            }
        }

        /// <summary>
        /// Second CBUS frame word, with P0 in the low byte and P1 in the high byte.
        /// </summary>
        public class RegisterCBUSXDAT2 : ADCRegister
        {
            public CSRField CBUS_P0, CBUS_P1;

            public RegisterCBUSXDAT2(ADCRegisters mm, uint offset) : base(mm, "CBUSXDAT2", offset)
            {
                CBUS_P0 = new CSRField(this, "CBUS_P0", 0, 8);
                CBUS_P1 = new CSRField(this, "CBUS_P1", 8, 8);
            }
        }

        public class RegisterISOCSR : ADCRegister
        {
            public CSRBit SDRAMinit;

            public RegisterISOCSR(ADCRegisters mm, uint offset) : base(mm, "ISOCSR", offset)
            {
                SDRAMinit = new CSRBit(this, "SDRAMinit", 0);
            }
        }

        public class RegisterFIFOCTR : ADCRegister
        {
            public CSRBit ZERPTR;

            public RegisterFIFOCTR(ADCRegisters mm, uint offset) : base(mm, "FIFOCTR", offset)
            {
                ZERPTR = new CSRBit(this, "ZERPTR", 0);
                // ZERPTR starts set, so the first Sync of FIFOCTR writes 1 to bit 0 unless the bit
                // is cleared before that.
                ZERPTR.SetOn();
            }
        }

        public class RegisterADCCMD : ADCRegister
        {
            public CSRField CCLK_Divider;
            public CSRBit LoadEnable;
            public CSRBitWO XIL_PROG;
            public CSRBitRO DONE;

            /// <summary>
            /// Bits 0-3 hold the CCLK divider, bit 4 LoadEnable, bit 5 the write-only XIL_PROG and
            /// bit 6 the read-only DONE.
            /// </summary>
            public RegisterADCCMD(ADCRegisters mm, uint offset) : base(mm, "ADCCMD", offset)
            {
                CCLK_Divider = new CSRField(this, "CCLK_Divider", 0, 4);
                LoadEnable = new CSRBit(this, "LoadEnable", 4);
                XIL_PROG = new CSRBitWO(this, "XIL_PROG", 5);
                DONE = new CSRBitRO(this, "DONE", 6);
            }
        }

        public class RegisterADCDAT : ADCRegister
        {
            public CSRField DATA;

            public RegisterADCDAT(ADCRegisters mm, uint offset) : base(mm, "ADCDAT", offset)
            {
                // The whole 16-bit word is write-only data.
                DATA = new CSRField(this, "DATA", 0, 16, AccessMode.WO);
            }

            /// <summary>
            /// Sends the first len bytes as 16-bit words, the two bytes of each word swapped.
            /// </summary>
            public bool SendPacketSwap(byte[] data, uint len)
            {
                bool ok = true;
                // Steps two bytes at a time and stops at the first failed write, which makes the
                // result false. With len 0 nothing is sent and the result is true. len must not
                // exceed data.Length, or the indexing throws.
                for (uint i = 0; i < len && ok; i += 2)
                {
                    // An odd len pads the last word's low byte with 0. For example, bytes 0x12,
                    // 0x34, 0x56 with len 3 send 0x1234 and then 0x5600.
                    uint lo = i + 1 < len ? data[i + 1] : 0u;
                    ok = parent.SpiWrite(SPIOffset, (ushort)((data[i] << 8) | lo));
                }
                return ok;
            }
        }

        public class RegisterXTEST : ADCRegister
        {
            public CSRField DATA;

            public RegisterXTEST(ADCRegisters mm, uint offset) : base(mm, "XTEST", offset)
            {
                DATA = new CSRField(this, "DATA", 0, 16);
            }

            /// <summary>
            /// Writes the test pattern and reads it back; a loaded FPGA returns it unchanged.
            /// </summary>
            public bool Test(post_injector.TEST_t t)
            {
                // ForcedValue writes even when the pattern equals the previous soft value, so
                // every test reaches the device.
                DATA.ForcedValue = (uint)t;
                // Compares the whole register as read back with the pattern.
                return HRead() == (uint)t;
            }
        }

        public class RegisterAROTH : ADCRegister
        {
            public CSRBit ABpol;

            public RegisterAROTH(ADCRegisters mm, string name, uint offset) : base(mm, name, offset)
            {
                ABpol = new CSRBit(this, "ABpol", 0);
            }
        }

        /// <summary>
        /// TIM48 spans 0x0a-0x0c, PPSCNT 0x0d, PPS_TIM 0x0e-0x10, T10MHZ 0x11-0x12 and TADC
        /// 0x13-0x14, matching the word counts BYModule passes to ReadCounter, so the counters end
        /// just before LVDSSTAT at 0x15.
        /// </summary>
        public const uint TIM48Offset = 0x0a, PPSCNTOffset = 0x0d, PPSTIMOffset = 0x0e, T10MHZOffset = 0x11, TADCOffset = 0x13;

        /// <summary>
        /// The module whose MCBsp helper carries every SPI access of this map.
        /// </summary>
        protected readonly IMCBspModule m_owner;

        public RegisterVERnumADC VERnum;
        public RegisterXTEST XTEST;
        public RegisterDATCSR DATCSR;
        public RegisterCBUSCTR CBUSCTR;
        public RegisterCBUSXDAT1 CBUSXDAT1;
        public RegisterCBUSXDAT2 CBUSXDAT2;
        public RegisterISOCSR ISOCSR;
        public RegisterFIFOCTR FIFOCTR;
        public RegisterADCCMD ADCCMD;
        public RegisterADCDAT ADCDAT;
        public ADCRegister LVDSSTAT;
        /// <summary>
        /// ASTRM and AROTH stay null here. MCBspRegistersBY fills ASTRM from 0x16 on, and it leaves
        /// AROTH null when built without it.
        /// </summary>
        public ADCRegister[] ASTRM;
        public RegisterAROTH[] AROTH;

        public MCBspRegistersBase(IMCBspModule owner, string name)
            : base(null, name)
        {
            m_owner = owner;
            VERnum = new RegisterVERnumADC(this, "VERnum", 0x00);
            XTEST = new RegisterXTEST(this, 0x01);
            DATCSR = new RegisterDATCSR(this, "DATCSR", 0x02);
            CBUSCTR = new RegisterCBUSCTR(this, 0x03);
            CBUSXDAT1 = new RegisterCBUSXDAT1(this, 0x04);
            CBUSXDAT2 = new RegisterCBUSXDAT2(this, 0x05);
            ISOCSR = new RegisterISOCSR(this, 0x06);
            FIFOCTR = new RegisterFIFOCTR(this, 0x07);
            ADCCMD = new RegisterADCCMD(this, 0x08);
            ADCDAT = new RegisterADCDAT(this, 0x09);
            // LVDSSTAT has no class of its own. Its 16-bit ERRCNT field is attached simply by
            // constructing it, because a CSRField adds itself to its register's Fields list.
            LVDSSTAT = new ADCRegister(this, "LVDSSTAT", 0x15);
            new CSRField(LVDSSTAT, "ERRCNT", 0, 16);
        }

        public override bool SpiWrite(uint offset, ushort data)
        {
            // Offsets pass through unchanged, whereas LVDSModule adds its SpiBase 0x20 before
            // calling the same helper.
            return m_owner.MCBsp.SpiWrite((int)offset, data);
        }

        public override ushort SpiRead(uint offset)
        {
            return m_owner.MCBsp.SpiRead((int)offset);
        }

        /// <summary>
        /// Reads a counter held in consecutive 16-bit registers, low word first.
        /// </summary>
        public long ReadCounter(uint offset, int words)
        {
            // With words 0 the loop does not run and 0 is returned.
            long v = 0;
            // Reads the highest offset first and shifts left by 16 at each step. For example,
            // words 3 with registers 0x0001, 0x0002 and 0x0003 from offset upward gives
            // 0x000300020001.
            for (int i = words - 1; i >= 0; i--)
                v = (v << 16) | SpiRead(offset + (uint)i);
            return v;
        }
    }
}
