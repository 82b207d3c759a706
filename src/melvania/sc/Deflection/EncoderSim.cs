/*
 * Presents a MotorModel as an IEncoder. Each reading turns the model's degree position, measured
 * from a stored zero, into counts of EncCircle per turn. ZeroCounter stores the current degrees
 * and index count as the new origin, so counts, revolutions and the index latch are relative to
 * the last zeroing. Without a model, degrees, revolutions and MROT read as 0.
 */
using System;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Encoder counter of a simulated axis: counts in [0, EncCircle) from the model's position,
    /// revolutions from its index passages, the index latch (MROT) from its last passage.
    /// </summary>
    public class EncoderSim : IEncoder
    {
        protected readonly CommonEncoderParameters m_Par;
        private MotorModel m_Sim;
        /// <summary>
        /// Model degrees and index count at the last zeroing.
        /// </summary>
        private double m_Zero;
        private int m_ZeroIndex;

        public EncoderSim(CommonEncoderParameters par)
        {
            m_Par = par;
        }

        public MotorModel Sim
        {
            set { m_Sim = value; }
        }

        protected virtual MotorModel Model
        {
            get { return m_Sim; }
        }

        public CommonEncoderParameters GetParameters()
        {
            return m_Par;
        }

        private double Deg
        {
            get
            {
                var m = Model;
                if (m == null) return 0;
                // The model's Now is called before Pos is read, as NRevol does before Index. MROT
                // reads IndexPos without calling it.
                m.Now();
                return m.Pos;
            }
        }

        private uint Counts(double deg)
        {
            // Scales the degrees past the zero to counts. The modulo keeps the result below
            // EncCircle, and Math.Max avoids a zero divisor. Example: zero 10, position 12.5 and
            // EncCircle 3600 give 25.
            return (uint)Math.Floor(MotorCalc.Norm360(deg - m_Zero) * EncCircle / 360) % (uint)Math.Max(EncCircle, 1);
        }

        public uint CurrentPosition { get { return Counts(Deg); } }
        public uint CurrentPosition2 { get { return CurrentPosition; } }
        /// <summary>
        /// Quantised to whole counts, so the value moves in steps of 360/EncCircle degrees.
        /// </summary>
        public double GetPosition() { return CurrentPosition * 360.0 / EncCircle; }
        public double GetPosition2() { return GetPosition(); }
        public uint CountsPerRevolution { get { return m_Par.EncCircle; } }
        public int EncCircle { get { return (int)m_Par.EncCircle; } }
        public double TmlCircle { get { return m_Par.TmlCircle; } }
        public string Name { get { return m_Par.Name; } }
        public bool HasSecondEncoderReadhead { get { return m_Par.SecondaryEncoderEnabled; } }
        public bool HardwareIndexEnabled { get { return m_Par.EnableIndex; } }

        public int NRevol()
        {
            var m = Model;
            if (m == null) return 0;
            m.Now();
            return m.Index - m_ZeroIndex;
        }

        public uint MROT()
        {
            var m = Model;
            return m == null ? 0 : Counts(m.IndexPos);
        }

        public uint ZeroCnt()
        {
            // The zero offset itself in counts, without the modulo used by Counts.
            return (uint)Math.Floor(MotorCalc.Norm360(m_Zero) * EncCircle / 360);
        }

        public void ZeroCounter()
        {
            var m = Model;
            m_Zero = Deg;
            m_ZeroIndex = m == null ? 0 : m.Index;
        }

        public void ZeroCounter2()
        {
            // Moves only the angular zero. The revolution base stays, so NRevol keeps counting
            // from the last ZeroCounter.
            m_Zero = Deg;
        }

        public void Reset()
        {
            ZeroCounter();
        }

        public int Ecnt()
        {
            return 0;
        }

        public void CheckIndexError(string ax)
        {
            int e = Ecnt();
            if (e != 0) HWEnv.WriteLine("{0} encoder {1}: {2} index errors", ax, Name, e);
        }

        public void SetIDXH(bool x)
        {
        }

        public virtual void InitializeHardware()
        {
        }
    }
}
