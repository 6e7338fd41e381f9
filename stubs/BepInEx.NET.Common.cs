// Stand-in for the BepInEx plug-in loader, written for this project.
namespace BepInEx.NET.Common;

public abstract class BasePlugin
{
    public PluginLog Log { get; } = new();

    public abstract void Load();
}

public sealed class PluginLog
{
    public void LogInfo(object message) => Console.WriteLine(message);
}
