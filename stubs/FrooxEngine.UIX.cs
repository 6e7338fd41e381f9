// Stand-in for the Resonite engine's UI, written for this project.
namespace FrooxEngine.UIX;

public sealed class UIBuilder(Slot root)
{
    // A child slot holding a Button and, below it, a Text showing the label.
    public Button Button(ref LocaleString label)
    {
        var slot = root.AddSlot("Button");
        slot.AddSlot("Text").AttachComponent<Text>().Content.Value = label.Content;
        return slot.AttachComponent<Button>();
    }
}

public sealed class Button : Component, IButton
{
    public event Action<IButton, ButtonEventData>? LocalPressed;
    public bool Enabled { get; set; } = true;

    public void Press() => LocalPressed?.Invoke(this, new());
}

public sealed class Text : Component
{
    public Sync<string> Content { get; } = new();
}

public sealed class LayoutElement : Component
{
    public Sync<float> MinHeight { get; } = new();
}
