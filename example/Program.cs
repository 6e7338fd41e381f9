// Does the host's part: loads the plug-in, opens the userspace settings panel and presses the
// save button. Arguments: [locale code] [settings file].
using FrooxEngine;
using FrooxEngine.UIX;
using SettingsSaveNow;

new Plugin().Load();

World world = new(userspace: true);
var manager = world.RootSlot.AttachComponent<SettingManagersManager>();
if (args.Length > 1) manager.SettingsPath = args[1];
manager.Load(new() { ActiveLocaleCode = args.Length > 0 ? args[0] : LocaleSettings.SystemLocale });

var view = world.RootSlot.AddSlot("Settings").AttachComponent<RootCategoryView>();
view.CategoryManager.ContainerRoot.Target = view.Slot;
view.Feed.Target = view.Slot.AttachComponent<SettingsDataFeed>();
view.GenerateFeed();

var button = view.Slot.FindChild("SettingsSaveNow.SaveButton")!.GetComponent<Button>()!;
var label = button.Slot.GetComponentInChildren<Text>()!.Content;
Console.WriteLine(label.Value);
button.Press();
Console.WriteLine(label.Value);
// The button stays disabled while the save runs.
while (!button.Enabled)
{
    Thread.Sleep(10);
    var shown = label.Value;
    world.Update();
    if (label.Value != shown) Console.WriteLine(label.Value);
}
if (File.Exists(manager.SettingsPath)) Console.WriteLine(File.ReadAllText(manager.SettingsPath));
