// Stand-in for the Resonite engine, written for this project: a world of slots and components,
// updated by the host, that runs what waits on it.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FrooxEngine.UIX;

namespace FrooxEngine;

public sealed class World(bool userspace)
{
    // The world that a task started; it flows on through the task's awaits.
    internal static readonly AsyncLocal<World?> Current = new();
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly List<(int Due, Action Next)> _waiting = [];
    private int _updates;

    public Slot RootSlot => field ??= new(this, "Root");
    public bool IsUserspace() => userspace;
    public T? GetGloballyRegisteredComponent<T>() where T : Component => RootSlot.GetComponentInChildren<T>();
    internal bool OnWorldThread => Environment.CurrentManagedThreadId == _thread;

    internal void Wait(int updates, Action next)
    {
        lock (_waiting) _waiting.Add((_updates + updates, next));
    }

    // One update step: runs what has waited its number of updates.
    public void Update()
    {
        List<(int Due, Action Next)> due;
        lock (_waiting)
        {
            _updates++;
            due = _waiting.FindAll(w => w.Due <= _updates);
            _waiting.RemoveAll(w => w.Due <= _updates);
        }
        due.ForEach(w => w.Next());
    }
}

public sealed class Slot(World world, string name)
{
    private readonly List<Component> _components = [];

    public string Name { get; set; } = name;
    public bool PersistentSelf { get; set; } = true;
    public long OrderOffset { get; set; }
    public World World => world;
    public List<Slot> Children { get; } = [];

    public Slot AddSlot(string name)
    {
        Slot child = new(world, name);
        Children.Add(child);
        return child;
    }

    public Slot? FindChild(string name) => Children.Find(c => c.Name == name);

    public T AttachComponent<T>() where T : Component, new()
    {
        T component = new() { Slot = this };
        _components.Add(component);
        return component;
    }

    public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    public T? GetComponentInChildren<T>() where T : Component =>
        GetComponent<T>() ?? Children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c is not null);
}

public abstract class Component
{
    public Slot Slot { get; init; } = null!;
    public World World => Slot.World;
    public bool IsRemoved { get; set; }

    public void StartTask(Func<Task> task)
    {
        World.Current.Value = World;
        _ = task();
    }
}

public sealed class Sync<T>
{
    public T? Value { get; set; }
}

public sealed class SyncRef<T> where T : class
{
    public T? Target { get; set; }
}

public readonly record struct LocaleString(string Content)
{
    public static implicit operator LocaleString(string content) => new(content);
}

public interface IButton
{
    World World { get; }
}

public sealed class ButtonEventData;

public sealed class CategoryManager
{
    public SyncRef<Slot> ContainerRoot { get; } = new();
}

public sealed class RootCategoryView : Component
{
    public CategoryManager CategoryManager { get; } = new();
    public SyncRef<Component> Feed { get; } = new();

    public void GenerateFeed() => OnFeedGenerationFinished();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFeedGenerationFinished() { }
}

public sealed class SettingsDataFeed : Component;

public sealed class SettingManagersManager : Component
{
    public static bool NeverSave { get; set; }
    public SyncRef<LocaleSettings> LocalSettings { get; } = new();
    public string SettingsPath { get; set; } = "settings.json";

    public void Load(LocaleSettings settings) => Settings.Active = LocalSettings.Target = settings;

    // Writes off the world's thread, as the host does.
    public Task SaveAllSettings() =>
        Task.Run(() => File.WriteAllText(SettingsPath, JsonSerializer.Serialize(LocalSettings.Target)));
}

public sealed class LocaleSettings
{
    public static string SystemLocale => CultureInfo.CurrentUICulture.Name;
    public string? ActiveLocaleCode { get; set; }
}

public static class Settings
{
    internal static object? Active;

    public static T? GetActiveSetting<T>() where T : class => Active as T;
}

public static class RadiantUI_Constants
{
    /// <summary>
    /// In this stub it does nothing, so no style is applied to the builder, unlike Resonite, where
    /// it sets the base Radiant UI style.
    /// </summary>
    public static void SetupBaseStyle(UIBuilder ui) { }
}

public readonly struct Updates(int count) : INotifyCompletion
{
    public Updates GetAwaiter() => this;
    public bool IsCompleted => false;
    public void OnCompleted(Action next) => World.Current.Value!.Wait(count, next);
    public void GetResult() { }
}

public readonly struct ToWorld : INotifyCompletion
{
    public ToWorld GetAwaiter() => this;
    public bool IsCompleted => World.Current.Value!.OnWorldThread;
    public void OnCompleted(Action next) => World.Current.Value!.Wait(1, next);
    public void GetResult() { }
}
