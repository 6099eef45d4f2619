/*
 * Typed shape of the AgentChat widget's configuration: an agent id and title, five endpoint
 * strings for chat, history, confirmation, clearing and pending confirmations, and two flags for
 * image and voice support. Every string defaults to empty and each nested object to a new
 * instance, so a partly filled config holds no nulls.
 */
namespace VELTETRA.WidgetManifest.Schema.Widgets;

/// <summary>Configuration of the AgentChat widget.</summary>
public sealed class AgentChatConfig
{
    public string AgentId { get; set; } = "";
    public string Title { get; set; } = "";
    public AgentChatEndpoints Endpoints { get; set; } = new();
    public AgentChatCapabilities Supports { get; set; } = new();
}

public sealed class AgentChatEndpoints
{
    public string Chat { get; set; } = "";
    public string History { get; set; } = "";
    public string Confirmation { get; set; } = "";
    public string Clear { get; set; } = "";
    public string PendingConfirmations { get; set; } = "";
}

public sealed class AgentChatCapabilities
{
    public bool Images { get; set; }
    public bool Voice { get; set; }
}
