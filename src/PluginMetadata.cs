/*
 * Constant identity strings read by the ResonitePlugin attribute; Plugin registers its own
 * PluginGuid, not GUID.
 */
namespace SettingsSaveNow;

public static class PluginMetadata
{
    public const string GUID = "SettingsSaveNow";
    public const string NAME = "SettingsSaveNow";
    public const string VERSION = "1.0.0";
    public const string AUTHORS = "dratenor";
    public const string REPOSITORY_URL = "https://github.com/dratenor/SettingsSaveNow";
}
