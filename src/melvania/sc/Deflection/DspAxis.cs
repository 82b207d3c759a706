using System;
using melvania.sc.DspInfo;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// One motor of the DSP controller: its register block (M0 mirror, M1 pan) and the commands
    /// and values in user units. Pan registers are in input-axis units, GearBox input turns per output turn.
    /// </summary>
    public class DspAxis
    {
        public readonly FBDspController Contr;
        public readonly int Axis;
        public readonly int GearBox;

        protected DspAxis(FBDspController contr, int axis, int gearBox)
        {
            Contr = contr;
            Axis = axis;
            GearBox = gearBox < 1 ? 1 : gearBox;
        }

        public static DspAxis MakeMirror(FBDspController contr)
        {
            return new DspAxis(contr, 0, 1);
        }

        public static DspAxis MakeAzimuthWithInput(FBDspController contr, int gearBox)
        {
            return new DspAxis(contr, 1, gearBox);
        }

        public int RegNum(RM r)
        {
            return Axis == 0 ? Contr.M0(r) : Contr.M1(r);
        }

        public void Wreg(RM r, int v)
        {
            Contr.Wreg(RegNum(r), v);
        }

        public int Rreg(RM r)
        {
            return Contr.Rreg(RegNum(r));
        }

        public double Rrc(RM r)
        {
            return Contr.Rrc(RegNum(r));
        }

        public ST GetStatus()
        {
            return (ST)Rreg(RM.STATUS);
        }

        public void Command(CMD c)
        {
            Wreg(RM.CMD, (int)c);
        }

        public ERR GetError()
        {
            return (ERR)Rreg(RM.ERROR);
        }

        public double GetPos()
        {
            return Rrc(RM.ANG) / GearBox;
        }

        public void SetAcceleration(double acc)
        {
            Contr.Wrc(RegNum(RM.ACC), acc * GearBox);
        }

        /// <summary>
        /// The high word goes first: the controller takes a new target speed when TVELL is written.
        /// </summary>
        public void SetSpeed(double rps)
        {
            int r = RegNum(RM.TVELL);
            long v = (long)Math.Round(rps * GearBox * Contr.RegPairFactor(r));
            Contr.Wreg(r + 1, (int)(v >> 32));
            Contr.Wreg(r, (int)v);
        }

        public void SetTravel(double deg)
        {
            Contr.WrcPair(RegNum(RM.TRAVL), deg * GearBox);
        }

        public void SetTimeout(double s)
        {
            Contr.Wrc(RegNum(RM.TIMEOUT), s);
        }

        public double MinAcceleration
        {
            get { return 1.0 / Contr.RegFactor(RegNum(RM.ACC)) / GearBox; }
        }

        public double GetActualSpeed()
        {
            return Rrc(RM.VEL) / GearBox;
        }

        public double GetActualInputSpeed()
        {
            return Rrc(RM.VEL);
        }

        public double GetSpeed()
        {
            return Contr.RrcPair(RegNum(RM.TVELL)) / GearBox;
        }
    }
}
