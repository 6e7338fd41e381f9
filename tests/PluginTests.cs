/*
 * The tests load the plugin once, then build worlds from the stub engine, open settings panels in
 * them, press the save button and drive the world's update steps until the button is enabled
 * again. The save work runs on a pool thread through Task.Run, and its continuations wait on
 * World.Update, so a test only sees the result after it pumps updates. Any state the plugin keeps
 * is static and shared by every test, which is why the test methods run in a fixed order.
 */
using FrooxEngine;
using FrooxEngine.UIX;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace SettingsSaveNow.Tests;

// The button's state is static and never returns to "Save settings" after a press, so the
// loading test runs first.
public sealed class ByName : ITestCaseOrderer
{
    /// <summary>
    /// The order is ordinal by method name, so LoadingAdds… runs before PressingReports…, then
    /// PressingSaves…, then SaveOperation….
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name);
}

[TestCaseOrderer("SettingsSaveNow.Tests.ByName", "SettingsSaveNow.Tests")]
public sealed class PluginTests
{
    private const string SlotName = "SettingsSaveNow.SaveButton";

    /// <summary>
    /// The static constructor runs before the first test, so the plugin is loaded exactly once for
    /// the whole class.
    /// </summary>
    static PluginTests() => new Plugin().Load();

    private sealed class OtherFeed : Component;

    /// <summary>
    /// Each call makes a new userspace world with its own manager, and it saves to a fresh
    /// temporary file unless a path is given.
    /// </summary>
    private static SettingManagersManager Host(string locale = "en", string? path = null)
    {
        var manager = new World(userspace: true).RootSlot.AttachComponent<SettingManagersManager>();
        manager.SettingsPath = path ?? Path.GetTempFileName();
        manager.Load(new() { ActiveLocaleCode = locale });
        return manager;
    }

    private static RootCategoryView Open(World world, bool settingsFeed = true)
    {
        var view = world.RootSlot.AddSlot("Settings").AttachComponent<RootCategoryView>();
        view.CategoryManager.ContainerRoot.Target = view.Slot;
        // OtherFeed lets a test check that a panel whose feed is not a SettingsDataFeed gets no
        // button.
        view.Feed.Target = settingsFeed ? view.Slot.AttachComponent<SettingsDataFeed>() : view.Slot.AttachComponent<OtherFeed>();
        view.GenerateFeed();
        return view;
    }

    /// <summary>
    /// This finds the first Text anywhere under the slot; if there is none, the null-forgiving
    /// access throws.
    /// </summary>
    private static string? Label(Slot slot) => slot.GetComponentInChildren<Text>()!.Content.Value;

    private static Button Press(SettingManagersManager manager)
    {
        var button = Open(manager.World).Slot.FindChild(SlotName)!.GetComponent<Button>()!;
        button.Press();
        return button;
    }

    private static void UpdateUntilEnabled(Button button)
    {
        // The loop stops after 500 rounds of 10 ms, about 5 seconds; the sleep gives the Task.Run
        // write time to finish, and Update runs the continuations that are waiting on it.
        for (var i = 0; i < 500 && !button.Enabled; i++)
        {
            Thread.Sleep(10);
            button.World.Update();
        }
    }

    [Fact]
    public void LoadingAddsOneSaveButtonFirstInUserspaceSettingsPanels()
    {
        var view = Open(Host().World);
        // Generating the feed a second time must not add a second button; Assert.Single checks
        // this.
        view.GenerateFeed();
        var button = Assert.Single(view.Slot.Children, c => c.Name == SlotName);
        // long.MinValue is the lowest possible offset, so the button sorts ahead of every sibling.
        Assert.Equal(long.MinValue, button.OrderOffset);
        Assert.False(button.PersistentSelf);
        Assert.Equal("Save settings", Label(button));
        Assert.Empty(Open(Host().World, settingsFeed: false).Slot.Children);
        Assert.Empty(Open(new World(userspace: false)).Slot.Children);
        Assert.Equal("保存", Label(Open(Host("ja").World).Slot));
    }

    [Fact]
    public void PressingSavesTheSettings()
    {
        var manager = Host();
        var button = Press(manager);
        Assert.Equal("Saving...", Label(button.Slot));
        Assert.False(button.Enabled);
        UpdateUntilEnabled(button);
        Assert.Equal("Saved (save again)", Label(button.Slot));
        Assert.Contains("\"en\"", File.ReadAllText(manager.SettingsPath));
    }

    [Fact]
    public void PressingReportsWhyItCannotSave()
    {
        // The temporary file exists as a file, so a path beneath it cannot be written and the save
        // fails.
        var failing = Press(Host(path: Path.Combine(Path.GetTempFileName(), "settings.json")));
        UpdateUntilEnabled(failing);
        Assert.Equal("Failed (retry)", Label(failing.Slot));

        // NeverSave is static, and the finally block restores it so that later tests can still
        // save.
        SettingManagersManager.NeverSave = true;
        try { Assert.Equal("Saving disabled", Label(Press(Host()).Slot)); }
        finally { SettingManagersManager.NeverSave = false; }

        var notLoaded = Host();
        // Settings.Active still holds the loaded settings; only the manager's reference is
        // cleared.
        notLoaded.LocalSettings.Target = null;
        Assert.Equal("Settings not ready", Label(Press(notLoaded).Slot));
    }

    [Fact]
    public async Task SaveOperationRunsOneSaveAtATime()
    {
        SaveOperation operation = new();
        TaskCompletionSource gate = new();
        // The gate keeps the first run pending, so the second call finds a save already in
        // progress.
        var first = operation.TryRunAsync(() => gate.Task);
        var ran = false;
        Assert.False(await operation.TryRunAsync(async () => ran = true));
        Assert.False(ran);
        gate.SetResult();
        Assert.True(await first);
        // A failing save rethrows its exception instead of returning false, and the next call can
        // still run.
        await Assert.ThrowsAsync<IOException>(() => operation.TryRunAsync(() => throw new IOException()));
        Assert.True(await operation.TryRunAsync(() => Task.CompletedTask));
    }
}
