using ProtonReplay.App.Models;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

// The items of the settings' drop-down lists. A list shows each item's text.

public sealed record FormatChoice(ExportFormat Format)
{
    public override string ToString() => Format.Name;
}

public sealed record KeepChoice(string Key, string Name)
{
    public override string ToString() => Name;
}

public sealed record ColorChoice(PreviewColorMode Mode, string Text)
{
    public override string ToString() => Text;
}

public sealed record DisplayChoice(DisplayColorSpace Space, string Text)
{
    public override string ToString() => Text;
}

/// <summary>A null mode matches the input.</summary>
public sealed record OutputChoice(VideoMode? Mode, string Text)
{
    public override string ToString() => Text;
}

public sealed record ExportChoice(string Key, string Text)
{
    public override string ToString() => Text;
}
