namespace PlugIns
{
    /// <summary>
    /// Something a plugin offers the program, such as a scheduled task.
    /// </summary>
    public abstract class PluginEntry
    {
    }
}
