namespace melvania.sc.HWCore
{
    /// <summary>
    /// A bit field of a register: SValue is the soft value written by the register's Sync,
    /// HValue the field as read back from the device.
    /// </summary>
    public class CSRField
    {
        public readonly ADCRegister Register;
        public readonly string Name;
        public readonly int Pos;
        public readonly int Len;
        public readonly AccessMode Mode;
        private uint m_value;

        public CSRField(ADCRegister reg, string name, int pos, int len, AccessMode mode = AccessMode.RW)
        {
            Register = reg;
            Name = name.Trim();
            Pos = pos;
            Len = len;
            Mode = mode;
            reg.Fields.Add(this);
        }

        public uint Mask
        {
            get { return Len >= 32 ? 0xffffffff : (1u << Len) - 1; }
        }

        public uint SValue
        {
            get { return m_value; }
            set { m_value = value & Mask; }
        }

        public uint HValue
        {
            get { return (Register.HRead() >> Pos) & Mask; }
        }

        public uint HResult
        {
            get { return HValue; }
        }

        /// <summary>
        /// Sets the soft value and writes the register at once, even when the value is unchanged.
        /// </summary>
        public uint ForcedValue
        {
            set
            {
                SValue = value;
                Register.Sync();
            }
        }
    }
}
