namespace melvania.lib.Streaming
{
    /// <summary>
    /// Filters register with their chain; OutputPin is where the next segment connects.
    /// </summary>
    public interface IFilterChain
    {
        void AddFilter(BasePacketFilter filter);
        BaseOutputPin OutputPin { get; }
    }
}
