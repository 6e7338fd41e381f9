/*
 * Adds a save-now button to the settings panel in userspace and saves all local settings when it
 * is pressed. A Harmony postfix on RootCategoryView runs when the feed finishes generating and
 * attaches the button to the view's container. A press goes through one shared SaveOperation
 * guard, so only one save runs at a time. The last status is kept in a static field and pushed to
 * every live button held by weak reference, so a button attached later starts with the current
 * label.
 */
using BepInEx;
using BepInEx.NET.Common;
using BepInExResoniteShim;
using FrooxEngine;
using HarmonyLib;
using Elements.Core;
using FrooxEngine.UIX;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SettingsSaveNow;

[ResonitePlugin(
    Plugin.PluginGuid,
    PluginMetadata.NAME,
    PluginMetadata.VERSION,
        PluginMetadata.AUTHORS,
        PluginMetadata.REPOSITORY_URL)]
[BepInDependency("ResoniteModding.BepInExResoniteShim")]
public sealed class Plugin : BasePlugin
{
    public const string PluginGuid = "dev.dratenor.SettingsSaveNow";

    public override void Load()
    {
        var harmony = new Harmony(PluginGuid);

        // If any patch fails, the patches already applied are removed and the exception is
        // rethrown, so the plugin does not load half-patched.
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch
        {
            harmony.UnpatchAll(harmony.Id);
            throw;
        }

        Log.LogInfo("SettingsSaveNow loaded.");
    }
}

internal static class SaveButton
{
    private const string SlotName = "SettingsSaveNow.SaveButton";
    /// <summary>
    /// One guard is shared by all buttons, so pressing two panels at once still runs only one save.
    /// </summary>
    private static readonly SaveOperation Operation = new();
    /// <summary>
    /// Weak references let removed buttons be collected; UpdateButtons prunes dead entries.
    /// </summary>
    private static readonly List<WeakReference<Button>> Buttons = [];
    private static SaveStatus _status;

    private enum SaveStatus { Ready, Saving, Completed, Failed, Disabled, NotReady }

    internal static void Attach(RootCategoryView view)
    {
        Slot? root = view.CategoryManager.ContainerRoot.Target;
        if (root is null) return;
        // The feed can regenerate, so an existing child with this name stops a second button being
        // added.
        if (root.FindChild(SlotName) is not null) return;

        UIBuilder ui = new(root);
        RadiantUI_Constants.SetupBaseStyle(ui);
        LocaleString label = Label(_status);
        Button button = ui.Button(ref label);
        button.Slot.Name = SlotName;
        // The button is not saved with the settings slot.
        button.Slot.PersistentSelf = false;
        // The smallest offset sorts the button before its siblings.
        button.Slot.OrderOffset = long.MinValue;
        (button.Slot.GetComponent<LayoutElement>() ?? button.Slot.AttachComponent<LayoutElement>())
            .MinHeight.Value = 40;
        button.LocalPressed += OnPressed;
        Buttons.Add(new WeakReference<Button>(button));
        // Refreshes every tracked button and prunes entries that are gone.
        UpdateButtons(_status);
    }

    private static void OnPressed(IButton button, ButtonEventData eventData)
    {
        if (Operation.IsRunning) return;
        // Execute only for a userspace settings panel.
        World world = button.World;
        if (!world.IsUserspace()) return;
        var manager = world.GetGloballyRegisteredComponent<SettingManagersManager>();
        if (manager is null || manager.LocalSettings.Target is null)
        {
            UpdateButtons(SaveStatus.NotReady);
            return;
        }
        if (SettingManagersManager.NeverSave)
        {
            UpdateButtons(SaveStatus.Disabled);
            return;
        }
        manager.StartTask(async () =>
        {
            try
            {
                if (!await Operation.TryRunAsync(async () =>
                {
                    UpdateButtons(SaveStatus.Saving);
                    // Waits one engine update so the Saving label and the disabled state appear
                    // before the save starts.
                    await new Updates(1);
                    await manager.SaveAllSettings();
                    // Comes back to the world context before the Completed update touches the
                    // buttons.
                    await default(ToWorld);
                })) return;

                UpdateButtons(SaveStatus.Completed);
                UniLog.Log("[SettingsSaveNow] Settings save completed; cloud synchronization is handled by Resonite.");
            }
            catch (Exception ex)
            {
                UniLog.Error($"[SettingsSaveNow] Settings save failed:\n{ex}");
                // Returns to the world context before the buttons are changed after a failure.
                await default(ToWorld);
                UpdateButtons(SaveStatus.Failed);
            }
        });
    }

    private static void UpdateButtons(SaveStatus status)
    {
        _status = status;
        // Runs backwards so that RemoveAt does not skip the next entry.
        for (int i = Buttons.Count - 1; i >= 0; i--)
        {
            if (!Buttons[i].TryGetTarget(out Button? button) || button.IsRemoved)
            {
                Buttons.RemoveAt(i);
                continue;
            }
            // Only Saving disables input; Failed and Completed stay pressable so the user can
            // retry.
            button.Enabled = status is not SaveStatus.Saving;
            var text = button.Slot.GetComponentInChildren<Text>();
            if (text is not null) text.Content.Value = Label(status);
        }
    }

    private static string Label(SaveStatus status)
    {
        // Uses the active locale code, or the system locale if there is none. Any code starting
        // with "ja", such as "ja-JP", selects Japanese. Ready and any unlisted status fall to the
        // default label.
        string? locale = Settings.GetActiveSetting<LocaleSettings>()?.ActiveLocaleCode
            ?? LocaleSettings.SystemLocale;
        bool ja = locale?.StartsWith("ja", StringComparison.OrdinalIgnoreCase) == true;
        return status switch
        {
            SaveStatus.Saving => ja ? "保存中…" : "Saving...",
            SaveStatus.Completed => ja ? "保存完了（再保存）" : "Saved (save again)",
            SaveStatus.Failed => ja ? "保存失敗（再試行）" : "Failed (retry)",
            SaveStatus.Disabled => ja ? "保存は無効です" : "Saving disabled",
            SaveStatus.NotReady => ja ? "設定の読込待ち" : "Settings not ready",
            _ => ja ? "保存" : "Save settings",
        };
    }
}
internal sealed class SaveOperation
{
    private int _running;
    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public async Task<bool> TryRunAsync(Func<Task> save)
    {
        // An atomic 0→1 swap claims the guard. If it was already 1, this returns false and save is
        // never called.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return false;

        try
        {
            await save();
            return true;
        }
        finally { Volatile.Write(ref _running, 0); }
    }
}

[HarmonyPatch(typeof(RootCategoryView), "OnFeedGenerationFinished")]
internal static class SettingsViewPatch
{
    [HarmonyPostfix]
    private static void Postfix(RootCategoryView __instance)
    {
        // Skips any feed that is not a settings feed and any view outside userspace.
        if (__instance.Feed.Target is not SettingsDataFeed || !__instance.World.IsUserspace())
            return;

        // Logs the exception, so a failure to attach never propagates out of the patched method.
        try { SaveButton.Attach(__instance); }
        catch (Exception ex) { UniLog.Error($"[SettingsSaveNow] Could not add the save button:\n{ex}"); }
    }
}
