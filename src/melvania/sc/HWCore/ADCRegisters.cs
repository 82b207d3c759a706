namespace melvania.sc.HWCore
{
    /// <summary>
    /// A set of registers reached through the SPI port of an LVDS module. Only the active set
    /// of a module may be synced where its registers check it.
    /// </summary>
    public class ADCRegisters
    {
        public readonly string Name;
        public bool Active = true;
        protected readonly LVDSModule m_parent;

        public ADCRegisters(LVDSModule _parent, string _name)
        {
            m_parent = _parent;
            Name = _name;
        }

        public virtual bool SpiWrite(uint offset, ushort data)
        {
            return m_parent.SpiWrite(offset, data);
        }

        public virtual ushort SpiRead(uint offset)
        {
            return m_parent.SpiRead(offset);
        }
    }
}
