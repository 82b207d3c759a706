namespace melvania.sc.HWCore
{
    /// <summary>
    /// Typed access to the EMB words of a communication module; subclasses name the words.
    /// </summary>
    public class EmbWrapper
    {
        protected readonly ICommunicationModule m_module;

        public EmbWrapper(ICommunicationModule mm)
        {
            m_module = mm;
        }

        protected uint ReadEmb(uint n)
        {
            return m_module.Emb[(EMB)n];
        }

        protected void WriteEmb(uint n, uint value)
        {
            m_module.Emb[(EMB)n] = value;
        }
    }
}
