// Stand-in for the BepInEx plug-in loader, written for this project.
namespace BepInEx;

public sealed class BepInDependencyAttribute : Attribute
{
    public BepInDependencyAttribute(string guid) { }
}
