namespace IBsScanApi
{
    /// <summary>
    /// A scanner component that can be switched on and off, such as a fan.
    /// </summary>
    public interface IHardwareComponentState
    {
        bool State { get; set; }
    }
}
