namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Sentinel prefix that designates "this response was produced with technical-expert context".
/// </summary>
public static class DeveloperResponseMarker
{
    /// <summary>Plain-text marker string.</summary>
    public const string AdvancedMarker = "[[advanced]]";

    /// <summary>Marker + one newline, so downstream rendering isn't prefixed by an orphan blank line.</summary>
    public const string MarkerPrefix = AdvancedMarker + "\n";
}
