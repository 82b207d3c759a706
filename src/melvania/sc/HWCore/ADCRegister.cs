using System.Collections.Generic;
using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A 16-bit register at an SPI offset of its register set. Building it does no I/O: the
    /// fields keep soft values until Sync writes them.
    /// </summary>
    public class ADCRegister
    {
        public readonly string Name;
        public readonly uint SPIOffset;
        public readonly List<CSRField> Fields = new List<CSRField>();

        public ADCRegister(ADCRegisters mm, string name, uint offset)
        {
            ParentSet = mm;
            Name = name.Trim();
            SPIOffset = offset;
        }

        public ADCRegisters ParentSet { get; private set; }

        protected ADCRegisters parent
        {
            get { return ParentSet; }
        }

        public string FullName
        {
            get { return ParentSet.Name + "." + Name; }
        }

        public bool EmulationMode
        {
            get { return HWDebugging.EmulationMode; }
        }

        /// <summary>
        /// The word Sync writes: the soft values of all fields that are not read-only.
        /// </summary>
        public uint SValue()
        {
            uint v = 0;
            foreach (CSRField f in Fields)
                if (f.Mode != AccessMode.RO)
                    v |= (f.SValue & f.Mask) << f.Pos;
            return v;
        }

        public uint HRead()
        {
            return parent.SpiRead(SPIOffset);
        }

        public virtual void _Sync()
        {
            ushort data = (ushort)SValue();
            bool ok = parent.SpiWrite(SPIOffset, data);
            if (!EmulationMode && !ok)
                HWDebugging.DiagnosticMessage(string.Format("SpiWrite Returned failure in {0}", FullName));
        }

        public void Sync()
        {
            if (HWDebugging.Trace.SPItrace)
                HWEnv.WriteLine("Sync {0} = 0x{1:X4}", FullName, SValue());
            _Sync();
        }

        /// <summary>
        /// Clears the soft values; the device is written by the next Sync.
        /// </summary>
        public void Reset()
        {
            foreach (CSRField f in Fields)
                f.SValue = 0;
        }

        public void ReportRegister()
        {
            HWEnv.Log.WriteLine("{0} @0x{1:X2}: soft 0x{2:X4} hard 0x{3:X4}", FullName, SPIOffset, SValue(), HRead());
            foreach (CSRField f in Fields)
                HWEnv.Log.WriteLine("   {0} {1} soft {2} hard {3}", f.Name, f.Mode, f.SValue, f.HValue);
        }
    }
}
