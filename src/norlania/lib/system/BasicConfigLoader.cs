namespace norlania.lib.system
{
    /// <summary>
    /// Generic Config loader
    /// </summary>
    public class BasicConfigLoader
    {
    }
}
