namespace melvania.lib.Interfaces
{
    /// <summary>
    /// A fan that can be switched on and off.
    /// </summary>
    public interface IFan
    {
        bool State { get; set; }
    }
}
