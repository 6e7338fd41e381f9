// Stand-in for the BepInEx Resonite shim, written for this project.
namespace BepInExResoniteShim;

public sealed class ResonitePluginAttribute : Attribute
{
    public ResonitePluginAttribute(string guid, string name, string version, string authors, string repositoryUrl) { }
}
