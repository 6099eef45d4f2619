using System.Text.Json;

namespace VELTETRA.WidgetManifest.Schema;

/// <summary>A capability's UI manifest: one screen.</summary>
public sealed class Manifest
{
    /// <summary>
    /// Defaults are non-null, so a manifest missing these members still deserialises to empty
    /// objects.
    /// </summary>
    public Screen Screen { get; set; } = new();
}

public sealed class Screen
{
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public WidgetInstance Layout { get; set; } = new();
}

/// <summary>A widget by name with its widget-specific configuration.</summary>
public sealed class WidgetInstance
{
    public string Widget { get; set; } = "";
    /// <summary>
    /// When absent, this stays a default JsonElement whose ValueKind is Undefined. Its shape
    /// depends on Widget.
    /// </summary>
    public JsonElement Config { get; set; }
}
