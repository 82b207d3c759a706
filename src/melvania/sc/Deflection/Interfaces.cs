/*
 * Declares the shared numeric vocabulary for the deflection subsystem and its DSP link. There are
 * no method bodies here, only enums and interfaces. The enums hold wire codes, field indices,
 * parameter and register addresses, and bit masks for status words. Two interfaces describe scan
 * axes. Two more describe a TML motion controller and the byte-level transport it holds in Ts.
 * Most enum members have explicit values, so declaration order matters only for the few enums that
 * rely on implicit numbering.
 */
using System;
using melvania.lib.Interfaces;

namespace melvania.sc.Deflection
{
    #region Enums
    /// <summary>
    /// The explicit numeric values of these enums are protocol codes and must not be renumbered.
    /// </summary>
    public enum AngularData { Encoder = 1 };
    /// <summary>
    /// Values are implicit, so Pan is 0 and Mirror is 1; reordering the members swaps them.
    /// </summary>
    public enum DeflectionAxis   { Pan, Mirror };
    /// <summary>
    /// Numbering starts at 1, so a zero DspCommand is not a valid member.
    /// </summary>
    public enum DspCommand { RREG = 1, WREG = 2 };
    public enum EMBDeflection
    {
        /// <summary>
        /// Deflection EMB field indices. TOTAL is the field count, which is larger than the highest
        /// listed index.
        /// </summary>
        FS0W0 = 0x0B, // 11
        FS0W1 = 0x0C, // 12
        TXDA  = 0x3D, // 61
        RXDA  = 0x3E, // 62
        TXDB  = 0x3F, // 63
        RXDB  = 0x40, // 64
        AMX   = 0x41, // 65
        AMY   = 0x42, // 66
        ANGX  = 0x43, // 67
        ANGY  = 0x44, // 68
        TOTAL  = 76
    };
    /// <summary>
    /// ModelMovement and ModelState use implicit values from 0, for example ModelState.Dec is 3, so
    /// inserting a member shifts every later value.
    /// </summary>
    public enum ModelMovement { None, Run, Stop, Goto };
    public enum ModelState { Stop, Acc, Run,Dec };
    /// <summary>
    /// Clear is 0 and Set is 1, so a single bit value casts directly to this enum.
    /// </summary>
    public enum SingleBit { Clear, Set };
    #endregion // Enums

    /// <summary>
    /// A single-axis scan is both a scan and a motor axis, and it adds only a settable scan sector
    /// given as a double.
    /// </summary>
    public interface IDeflectionScan1Axis : IDeflectionScan, IMotorAxis
    {
        void SetScanSector(double _sector);
    }

    public interface IDeflectionSpherical : IDeflectionScan
    {
        IAzimuthAxis PanAxis { get; }
        bool MovePanTo(double ang);
        double AzimuthPositioningAccuracy { get; set; }
        void StartAzimuthSector(ISphericalInfoProvider scaninfo, double relAngle);
        void UpdatePanZeroIndex();
    }
    #region Mirror Emulation Support

    /// <summary>
    /// Groups emulation control, a transport and sampled and commanded TML values. The register
    /// properties reuse the names of TmlValue members, whose numbers are their addresses.
    /// </summary>
    public interface ITmlController
    {
        #region Emulation support
        bool EmulationMode { get; set; }
        bool DetailedLog { get; set;  }
        bool Blocked { get; }
        void Unblock();
        #endregion // Emulation support

        string Id { get; }
        ITmlTransport Ts { get; set; }
        void Setup(TmlSetup[] p);
        void Open(); 
        void EmergencyStop();
        bool Sync();
        int TmlPort { get; set; }
        int TmlAxis { get; set; }
        string RoleName { get; set; }
        double VelocityFactor { get; set; }
        #region Sampling Information
        /// <summary>
        /// These sampled values are get-only. Only ASPD is a double, and the others are raw ints.
        /// </summary>
        int APOS { get; }
        double ASPD { get; }
        int IA { get; }
        int IB { get; }
        int IC { get; }
        int IQ { get; }
        int UAREF { get; }
        int UBREF { get; }
        int UCREF { get; }
        int UQREF { get; }
        int SPDERR { get; }
        int POSERR { get; }
        int IMAXPROT { get; }
        int THETA { get; }
        int ELPOS { get; }
        int CAPPOS { get; }

        int MSR { get; }
        int MER { get; }
        int SRL { get; }
        int SRH { get; }
        int MCR { get; }
        #endregion // Sampling Information
        #region Control
        #region PVT Control
        /// <summary>
        /// The PVT command values are settable. CSPD and CACC are doubles while CPOS and PCR are
        /// ints, at TmlValue addresses 672, 674, 670 and 771.
        /// </summary>
        double CSPD { get; set; }
        double CACC { get; set; }
        int CPOS { get; set; }
        int PCR { get; set; }
        #endregion // PVTControl
        int REFTST { get; set; }
        int RINCTST { get; set; }
        #endregion // Control
        /// <summary>
        /// These parameterless calls take no arguments, so any data they need must already be set
        /// through the properties above.
        /// </summary>
        void Upd();
        void ModeSp1();
        void ModePp1();
        void ModeTt();
        void Cpr();
        void Tum0();
        void Stp();
        void AxisOn();
        void AxisOff();
        void Reset();
        void FaultR();
    }
    /// <summary>
    /// The transport moves one byte at a time. Write takes a single byte, and Read returns only a
    /// bool, so a received byte must be taken from Data.
    /// </summary>
    public interface ITmlTransport
    {
        void Write(byte x);
        bool Read();
        byte Data { get; }
        bool Open();
        void Close();
        void Clear();
        string Id { get; }
        int DebugMode { get; set; }
        bool DetailedLog { get; set;  }
    }

    /// <summary>
    /// Numeric values are TML parameter addresses. Any member added here also needs an entry in
    /// TmlSetup.Params, or ParamByName will not find it.
    /// </summary>
    public enum TmlParam
    {
        // Compensators
        KPP = 606, SFTKPP = 607,
        /// <summary>
        /// Each gain is followed by its shift parameter at the next address, for example KPP 606
        /// and SFTKPP 607, KIP 608 and SFTKIP 609.
        /// </summary>
        KIP = 608, SFTKIP = 609,
        KDP = 610, SFTKDP = 611,
        KDFP = 612,
        /// <summary>
        /// The members are not declared in address order: SATP 613 and IMAXP 614 sit beside SATS
        /// 619 and IMAXS 620. The explicit values make the order irrelevant.
        /// </summary>
        SATP = 613,
        SATS = 619,
        IMAXP = 614,
        IMAXS = 620,
        POSOKLIM = 874,
        TONPOSOK = 875,
        #region Hall Sensor Emulator
        /// <summary>
        /// IDRSTEP is absent from TmlSetup.Params, so a "TML_IDRSTEP" key is ignored when loading
        /// setups.
        /// </summary>
        IDRSTEP = 635
        #endregion // Hall Sensor Emulator
    };


    /// <summary>
    /// Members are listed out of address order and carry explicit values, so adding one needs only
    /// a unique address.
    /// </summary>
    public enum TmlValue
    { 
        CACC = 674, 
        CSPD = 672, 
        CPOS = 670, 
        APOS = 552, 
        ASPD = 556, 
        IQ = 560, 
        IA = 569, 
        IB = 570,
        IC = 572, 
        MSR = 776,
        PCR = 771, 
        UQREF = 562, 
        UAREF = 566, 
        UBREF = 567, 
        UCREF = 568, 
        SPDERR = 558, 
        POSERR = 554, 
        IMAXPROT = 663, 
        THETA = 548, 
        ELPOS = 545, 
        CAPPOS = 700, 
        /// <summary>
        /// MER, SRL and SRH sit far above the other addresses, at 2300, 2318 and 2319.
        /// </summary>
        MER = 2300, 
        SRL = 2318, 
        SRH = 2319, 
        MCR = 777,
        /// <summary>
        /// The test registers are written in hex, unlike the decimal addresses above. The values
        /// are still addresses.
        /// </summary>
        REFTST = 0x281, 
        /// <summary>
        /// In decimal RINCTST is 640, REFTST 641, THTST 642 and TINCTST 643. Only the first two
        /// have ITmlController properties.
        /// </summary>
        RINCTST = 0x280,
        THTST   = 0x282,
        TINCTST = 0x283
    };
    #endregion // Mirror Emulation Support

}


namespace melvania.sc.DspInfo
{
    #region Flags
    /// <summary>
    /// Bits are tested by masking. For example, a word of 0x00000201 holds GOVC and FLT0, and
    /// ANDing it with FAIL gives a nonzero result.
    /// </summary>
    [Flags]
    public enum GST
    {
        GOVC = 0x00000001,
        UNDV12 = 0x00000002,
        UNDV20 = 0x00000004,
        /// <summary>
        /// Each FAIL mask covers a whole byte, one byte per group: general, motor 0 and motor 1.
        /// </summary>
        GFAIL = 0x000000FF,

        OVC0 = 0x00000100,
        FLT0 = 0x00000200,
        OVT0 = 0x00000400,
        M0FAIL = 0x0000FF00,

        OVC1 = 0x00010000,
        FLT1 = 0x00020000,
        OVT1 = 0x00040000,
        M1FAIL = 0x00FF0000,

        /// <summary>
        /// FAIL combines to 0x00FFFFFF, so any set bit in the three low bytes counts.
        /// </summary>
        FAIL = GFAIL | M0FAIL | M1FAIL
    }

    /// <summary>
    /// MWARN (0x00FF0000) spans CURLIM, VLIM and BADCMD, and MFAIL (0x3F000000) spans ANGERR
    /// through HARDF. FAIL is a separate bit at 0x40000000 that neither group mask includes.
    /// </summary>
    [Flags]
    public enum ST
    {
        READY = 0x00000001,
        OK = 0x00000002,
        INDEX1 = 0x00000004,
        HALLEDGE = 0x00000008,

        INITOK = 0x00000010,
        ON = 0x00000020,
        STOP = 0x00000040,
        ACC = 0x00000080,

        RUN = 0x00000100,
        DCC = 0x00000200,
        UNIT = 0x00000400,
        KEEP = 0x00000800,

        NOIND = 0x00001000,

        CURLIM = 0x00010000,
        VLIM = 0x00020000,
        BADCMD = 0x00040000,
        MWARN = 0x00FF0000,

        ANGERR = 0x04000000,
        VMAX = 0x08000000,
        TIMEOUT = 0x10000000,
        HARDF = 0x20000000,

        FAIL = 0x40000000,
        MFAIL = 0x3F000000
    }

    /// <summary>
    /// A word is split with MASK. For example, 0x20000123 masked gives position 0x123, and the
    /// remaining bits show INDEX set. Bit 0x04000000 has no member.
    /// </summary>
    [Flags]
    public enum IND
    {
        /// <summary>
        /// The low 26 bits hold the index position, and the flag bits sit above them.
        /// </summary>
        MASK = 0x03FFFFFF,
        FIRST = 0x08000000,
        SKIP = 0x10000000,
        INDEX = 0x20000000,
        DIR = 0x40000000
    }

    /// <summary>
    /// All eight flags fit in one byte, from 0x01 to 0x80.
    /// </summary>
    [Flags]
    public enum AF
    {
        ZERO3 = 0x01,
        COILSWAP = 0x02,
        ASYMPWM = 0x04,
        HALL = 0x08,
        FHALL = 0x10,
        KEEP = 0x20,
        NOIND = 0x40,
        INDOK = 0x80
    }

    // Answer interpretation kind
    [Flags]
    public enum RI : byte
    {
        /// <summary>
        /// Number is 0, so HasFlag(RI.Number) is true for every value. Compare (x &amp; Kind)
        /// instead: 0x31 gives Angle, with RO and Tolerance also set.
        /// </summary>
        Number = 0x00,      // Numeric representation
        /// <summary>
        /// The low nibble (Kind) selects the interpretation, and the higher bits are independent
        /// flags.
        /// </summary>
        Angle = 0x01,      // Encoder angle representation:
                            // bits 0..15 - encoder counter
                            // bits 16..23 - encoder rotation number
        Speed = 0x02,      // Speed representation
        Acceleration = 0x03,
        Time = 0x04,
        Current = 0x05,
        CurrentM = 0x06,
        V12 = 0x07,
        V20 = 0x08,
        CMD = 0x09,
        GST = 0x0A,
        ST = 0x0B,
        AF = 0x0C,
        ERR = 0x0D,
        //
        Kind = 0x0F,
        RO = 0x10,          // Read Only register
        Tolerance = 0x20,   // Use previous register value as tolerance
        //
        M0 = 0x40,          // Mirror is optional non Hall
        /// <summary>
        /// Axis combines to 0xC0, so testing x &amp; Axis tells whether either mirror flag is
        /// present.
        /// </summary>
        M1 = 0x80,          // Mirror is optional and is Hall
        //
        Axis = M0 | M1      // Mirror axis present
    }

    #endregion // Flags

    #region Registers

    #region List
    /// <summary>
    /// CMD and G_CMD share 0. When names share a value, Enum.ToString and GetName may return either
    /// one.
    /// </summary>
    public enum RG
    {
        CMD = 0,
        G_CMD = 0,
        //
        STATUS = 1,
        OVC = 2,
        UNDV12 = 3,
        UNDV20 = 4,
        CUR = 5,
        V12 = 6,
        V20 = 7,
        CURS = 8,
        V12S = 9,
        V20S = 10,
        VERSION = 11,
        ERROR = 12,
        CURMAX = 13,
        //
        CNT = 0xBE,
        CERRCNT = 0xBF,
        /// <summary>
        /// ADC0 to ADC15 run contiguously from 0xC0 to 0xCF, so ADCn equals ADC0 plus n.
        /// </summary>
        ADC0 = 0xC0,
        ADC1 = 0xC1,
        ADC2 = 0xC2,
        ADC3 = 0xC3,
        ADC4 = 0xC4,
        ADC5 = 0xC5,
        ADC6 = 0xC6,
        ADC7 = 0xC7,
        ADC8 = 0xC8,
        ADC9 = 0xC9,
        ADC10 = 0xCA,
        ADC11 = 0xCB,
        ADC12 = 0xCC,
        ADC13 = 0xCD,
        ADC14 = 0xCE,
        ADC15 = 0xCF,

        TMPLOW = 0xD0,

        DEBUG0 = 0xF0,
        DEBUG1 = 0xF1,
        DEBUG2 = 0xF2,
        DEBUG3 = 0xF3,
        DEBUG4 = 0xF4,
        DEBUG5 = 0xF5,
        SPI = 0xF6,
        SPICNT = 0xF7,

        /// <summary>
        /// SENDMASK0 to SENDMASK7 fill 0xF8 to 0xFF, the top of the byte range.
        /// </summary>
        SENDMASK0 = 0xF8,
        SENDMASK1 = 0xF9,
        SENDMASK2 = 0xFA,
        SENDMASK3 = 0xFB,
        SENDMASK4 = 0xFC,
        SENDMASK5 = 0xFD,
        SENDMASK6 = 0xFE,
        SENDMASK7 = 0xFF
    }

    /// <summary>
    /// Addresses run contiguously from 0 to 58, then resume at 64, leaving 59 to 63 unnamed.
    /// </summary>
    public enum RM
    {
        CMD = 0,
        //
        STATUS = 1,
        ANGMAX = 2,
        POLES = 3,
        PHASE4 = 4,
        HALLMAP = 5,
        TVELL = 6,
        TVELH = 7,
        ACC = 8,
        TANG = 9,
        /// <summary>
        /// The L and H names come in adjacent pairs with L at the lower address: TVELL/TVELH,
        /// TRAVL/TRAVH, TOGOL/TOGOH and TOGOXL/TOGOXH.
        /// </summary>
        TRAVL = 10,
        TRAVH = 11,
        ROTVEL = 12,
        FORCE = 13,
        SFORCE = 14,
        TIMEOUT = 15,
        KVEL = 16,
        KANG = 17,
        KINT = 18,
        VDMAX = 19,
        FDEC = 20,
        MFDEC = 21,
        ACTTAB = 22,
        AFLAGS = 23,
        VELTOL = 24,
        VELZERO = 25,
        POSTOL = 26,
        MAXSTEPS = 27,
        ANG = 28,
        ANGTRJL = 29,
        ANGTRAJ = 30,
        VELM = 31,
        VELTRJL = 32,
        VELTRAJ = 33,
        INT = 34,
        RFORCE = 35,
        CFORCE = 36,
        CVELTOL = 37,
        CPOSTOL = 38,
        TOGOL = 39,
        TOGOH = 40,
        FMAX = 41,
        HALL = 42,
        ANGSTOP = 43,
        ANGSTART = 44,
        VMAX = 45,
        VLIM = 46,
        OVC = 47,
        CURLIM = 48,
        CUR = 49,
        CURS = 50,
        CNT = 51,
        PHASE = 52,
        INDANG = 53,
        PWM0 = 54,
        PWM1 = 55,
        PWM2 = 56,
        CURMAX = 57,
        ANGERR = 58,
        RFDEC = 64,
        HALLCOR = 65,
        HALLANG = 66,
        FLIMIT = 67,
        INDTOL = 68,
        INDERR = 69,
        VELERR = 70,
        VELMAX = 71,
        VELL = 72,
        VEL = 73,
        WVEL = 74,
        TOGOXL = 75,
        TOGOXH = 76,
        ESTTIME = 77,
        ERROR = 78,
        KEEPTIME = 79
    }

    #endregion // List
    #endregion // Registers

    #region Commands
    /// <summary>
    /// Command codes are not in numeric order. RUN, STOP and ABORT are 1 to 3, the rotation-related
    /// codes lie between 0x10 and 0x31, and the clear codes are 0x50 to 0x52.
    /// </summary>
    public enum CMD
    {
        NOP = 0x00,
        SRESET = 0x40,
        CLRERR = 0x50,
        RUN = 0x01,
        STOP = 0x02,
        ABORT = 0x03,
        SPHASE = 0x10,
        ROTATE = 0x20,
        ROTIND1 = 0x21,
        ROTPOS = 0x23,
        ROTFIX = 0x30,
        HALIND = 0x31,
        CLRSTAT = 0x51,
        CLRIND = 0x52,
        BYPASS = 0x60
    }
    #endregion // Commands

    #region ErrorCodes
    /// <summary>
    /// The first codes are 1 to 3, and the rest run contiguously from 0x65 (101) to 0x75 (117).
    /// Nothing is defined between 4 and 100.
    /// </summary>
    public enum ERR
    {
        NONE = 0,
        GOVC = 1,
        GUNDV12 = 2,
        GUNDV20 = 3,
        OVC = 0x65,
        FLT = 0x66,
        OVT = 0x67,
        UNKNOWN = 0x68,
        VMAX = 0x69,
        TIMEOUT = 0x6A,
        VEL = 0x6B,
        ACC = 0x6C,
        SIGN = 0x6D,
        INIT = 0x6E,
        ROTVEL = 0x6F,
        SFORCE = 0x70,
        STALL = 0x71,
        TANG = 0x72,
        BUSY = 0x73,
        ANG = 0x74,
        WPROT = 0x75
    }

    #endregion // ErrorCodes
}
