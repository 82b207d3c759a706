/*
 * Builds, once in the static constructor, a 256-entry table that gives each DSP register a name
 * and an RI value holding its kind and its read-only, tolerance and axis flags. It also builds a
 * name-to-number map. The remaining members only read these tables. Global registers take their RG
 * name or "R" plus the number. Each RM value is placed at M0Base and at M1Base with an M0_ or M1_
 * name. PairRegs, IsPair and IsFraction classify register numbers for two-register values.
 */
using System;
using System.Collections.Generic;
using melvania.sc.DspInfo;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Register table of the DSP motor controller: names, kinds and pairs of the 256 registers.
    /// Registers 0..19 are global (RG), 20.. the mirror's (M0_), 100.. the pan's (M1_, input axis units).
    /// </summary>
    public static class DspDesc
    {
        /// <summary>
        /// An axis register's number is its block base plus its RM value.
        /// </summary>
        public const int M0Base = 20, M1Base = 100;

        public static readonly RI[] Info = new RI[256];
        private static readonly string[] Names = new string[256];
        private static readonly Dictionary<string, int> Regs = new Dictionary<string, int>();
        /// <summary>
        /// These are the low halves of two-register values. The high half is the next register,
        /// which DspAxis.SetSpeed writes first.
        /// </summary>
        private static readonly RM[] PairRegs = { RM.TVELL, RM.TRAVL, RM.ANGTRJL, RM.VELTRJL, RM.TOGOL, RM.TOGOXL };

        public static readonly Dictionary<ERR, string> ErrDesc = new Dictionary<ERR, string>
        {
            { ERR.NONE, "no error" }, { ERR.GOVC, "global overcurrent" }, { ERR.GUNDV12, "12V undervoltage" },
            { ERR.GUNDV20, "20V undervoltage" }, { ERR.OVC, "motor overcurrent" }, { ERR.FLT, "driver fault" },
            { ERR.OVT, "driver overtemperature" }, { ERR.UNKNOWN, "unknown command" }, { ERR.VMAX, "speed above maximum" },
            { ERR.TIMEOUT, "movement timeout" }, { ERR.VEL, "bad speed" }, { ERR.ACC, "bad acceleration" },
            { ERR.SIGN, "wrong direction" }, { ERR.INIT, "axis not initialized" }, { ERR.ROTVEL, "bad rotation speed" },
            { ERR.SFORCE, "bad start force" }, { ERR.STALL, "motor stalled" }, { ERR.TANG, "bad target angle" },
            { ERR.BUSY, "axis busy" }, { ERR.ANG, "angle error" }, { ERR.WPROT, "register write protected" }
        };

        static DspDesc()
        {
            // Every register first gets a default name, so even unnamed numbers can be found
            // through NameToReg.
            for (int r = 0; r < 256; r++)
                Names[r] = Enum.IsDefined(typeof(RG), r) ? ((RG)r).ToString() : "R" + r;
            Info[(int)RG.CMD] = RI.CMD;
            Info[(int)RG.STATUS] = RI.GST | RI.RO;
            Info[(int)RG.OVC] = Info[(int)RG.CURS] = Info[(int)RG.CURMAX] = RI.Current;
            Info[(int)RG.CUR] = RI.Current | RI.RO;
            Info[(int)RG.UNDV12] = Info[(int)RG.V12S] = RI.V12;
            Info[(int)RG.UNDV20] = Info[(int)RG.V20S] = RI.V20;
            Info[(int)RG.V12] = RI.V12 | RI.RO;
            Info[(int)RG.V20] = RI.V20 | RI.RO;
            Info[(int)RG.VERSION] = RI.RO;
            Info[(int)RG.ERROR] = RI.ERR | RI.RO;
            // Axis registers overwrite the global defaults. The RM value picks the kind, and the
            // block picks the M0 or M1 flag.
            foreach (RM m in Enum.GetValues(typeof(RM)))
            {
                RI k = AxisKind(m);
                Info[M0Base + (int)m] = k | RI.M0;
                Info[M1Base + (int)m] = k | RI.M1;
                Names[M0Base + (int)m] = "M0_" + m;
                Names[M1Base + (int)m] = "M1_" + m;
            }
            // The map is filled last so it holds the final names. A name shared by two registers
            // maps to the higher number.
            for (int r = 0; r < 256; r++)
                Regs[Names[r]] = r;
        }

        private static RI AxisKind(RM m)
        {
            switch (m)
            {
                case RM.CMD: return RI.CMD;
                case RM.STATUS: return RI.ST | RI.RO;
                case RM.AFLAGS: return RI.AF;
                case RM.ERROR: return RI.ERR | RI.RO;
                case RM.TVELL: case RM.TVELH: case RM.ROTVEL: case RM.VDMAX: case RM.VELZERO: case RM.VELTRJL: case RM.VELTRAJ:
                case RM.VMAX: case RM.VLIM: case RM.VELERR: case RM.VELMAX: case RM.VELL: case RM.WVEL:
                    return RI.Speed;
                case RM.VELM: case RM.VEL: return RI.Speed | RI.RO;
                case RM.VELTOL: case RM.CVELTOL: return RI.Speed | RI.Tolerance;
                case RM.ACC: case RM.FDEC: case RM.MFDEC: case RM.RFDEC: return RI.Acceleration;
                case RM.TANG: case RM.TRAVL: case RM.TRAVH: case RM.ANGTRJL: case RM.ANGTRAJ: case RM.TOGOL: case RM.TOGOH:
                case RM.ANGSTOP: case RM.ANGSTART: case RM.INDANG: case RM.ANGERR: case RM.HALLANG: case RM.INDTOL: case RM.INDERR:
                case RM.TOGOXL: case RM.TOGOXH:
                    return RI.Angle;
                case RM.ANG: return RI.Angle | RI.RO;
                case RM.POSTOL: case RM.CPOSTOL: return RI.Angle | RI.Tolerance;
                case RM.TIMEOUT: case RM.KEEPTIME: return RI.Time;
                case RM.ESTTIME: return RI.Time | RI.RO;
                case RM.CURLIM: case RM.CURS: case RM.CURMAX: return RI.CurrentM;
                case RM.CUR: return RI.CurrentM | RI.RO;
                // Any RM value not listed is a plain number with no unit.
                default: return RI.Number;
            }
        }

        public static bool NameToReg(string name, out int reg)
        {
            reg = -1;
            // TryGetValue sets reg to 0 for an unknown name, so only the return value shows
            // success. reg stays -1 only for a null or empty name.
            return !string.IsNullOrEmpty(name) && Regs.TryGetValue(name, out reg);
        }

        public static string RegName(int r)
        {
            // A number outside 0..255 still gets an R name, but NameToReg will not find it.
            return r >= 0 && r < 256 ? Names[r] : "R" + r;
        }

        public static string GetUnit(RI ri)
        {
            // Kind masks off the flag bits, so read-only and tolerance registers get the unit of
            // their kind.
            switch (Kind(ri))
            {
                case RI.Angle: return "deg";
                case RI.Speed: return "rps";
                case RI.Acceleration: return "rps2";
                case RI.Time: return "s";
                case RI.Current: case RI.CurrentM: return "A";
                case RI.V12: case RI.V20: return "V";
                default: return "";
            }
        }

        public static bool IsTolerance(RI ri)
        {
            return (ri & RI.Tolerance) != 0;
        }

        public static RI Kind(RI ri)
        {
            return ri & RI.Kind;
        }

        /// <summary>
        /// 0 mirror (M0), 1 pan input (M1), 2 pan output (M0|M1).
        /// </summary>
        public static int AxisNum(RI ri)
        {
            switch (ri & RI.Axis)
            {
                case RI.M1: return 1;
                case RI.Axis: return 2;
                // No axis bit, as with global registers, also gives 0.
                default: return 0;
            }
        }

        public static int MNum(RI ri)
        {
            // Pan output, with both bits set, also yields 1.
            return (ri & RI.M1) != 0 ? 1 : 0;
        }

        public static bool IsPair(int r)
        {
            // This is the offset from the register's block base. Numbers below M0Base are global,
            // and the check that follows rejects them. Example: M1Base + TRAVL gives TRAVL and
            // true.
            int m = r >= M1Base ? r - M1Base : r - M0Base;
            return r >= M0Base && Array.IndexOf(PairRegs, (RM)m) >= 0;
        }

        public static bool IsFraction(int r)
        {
            // Only the TVELL pair of either axis counts here.
            return r == M0Base + (int)RM.TVELL || r == M1Base + (int)RM.TVELL;
        }
    }
}
