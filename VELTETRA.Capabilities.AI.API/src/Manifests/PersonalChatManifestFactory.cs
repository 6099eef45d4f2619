using VELTETRA.WidgetManifest.Schema;
using VELTETRA.WidgetManifest.Schema.Widgets;

namespace VELTETRA.Capabilities.AI.API.Manifests;

/// <summary>
/// Factory for the bundled <c>ai-assistant</c> personal chat UI.
/// Supplied as a default on every broker connection; see
/// <c>sdk/docs/specs/capability-manifest-defaults.md</c>.
///
/// The capability has its own prefix (rooted in this file's
/// <c>CapabilityApiPath</c>); AgentChat's HTTP plumbing prepends
/// the broker's host and configured TLS, so an operator on a
/// self-signed broker automatically reaches the capability with
/// the right scheme + cert handling — no special case in the
/// SDK or Flutter code.
/// </summary>
public static class PersonalChatManifestFactory
{
    /// <summary>Capability identity. UI clients dispatch ai-assistant-specific affordances on this.</summary>
    public const string CapabilityId = "ai-assistant";

    /// <summary>
    /// Each call builds a fresh Manifest, so callers never share mutable instances.
    /// </summary>
    public static Manifest Build()
    {
        // All five endpoints share the "agents/personal" segment, which matches AgentId; change
        // them together.
        var chat = new AgentChatConfig
        {
            AgentId = "personal",
            Title = "Personal",
            Endpoints = new AgentChatEndpoints
            {
                Chat                  = CapabilityApiPath("agents/personal/chat"),
                History               = CapabilityApiPath("agents/personal/history"),
                Confirmation          = CapabilityApiPath("agents/personal/chat/confirmation"),
                Clear                 = CapabilityApiPath("agents/personal/history/clear"),
                PendingConfirmations  = CapabilityApiPath("agents/personal/pending-confirmations"),
            },
            Supports = new AgentChatCapabilities
            {
                Images = false,
                Voice = false,
            },
        };

        return new Manifest
        {
            Screen = new Screen
            {
                Title  = "Personal Assistant",
                Icon   = "message.fill",
                Layout = new WidgetInstance
                {
                    Widget = "AgentChat",
                    Config = System.Text.Json.JsonSerializer.SerializeToElement(chat),
                },
            },
        };
    }

    /// <summary>
    /// Build a path under this capability's mount:
    /// <c>/capabilities/ai-assistant/api/&lt;subPath&gt;</c>.
    /// Different capabilities call this with their own constant
    /// CapabilityId; AgentChat itself doesn't know about the
    /// prefix and reads whatever this method builds.
    /// </summary>
    private static string CapabilityApiPath(string subPath)
    {
        // Only one leading slash is dropped, so "/agents/x" and "agents/x" both give
        // "/capabilities/ai-assistant/api/agents/x", while "//x" still leaves a double slash. A
        // null subPath throws here.
        var trimmed = subPath.StartsWith('/') ? subPath[1..] : subPath;
        // An empty subPath yields the bare mount ending in "/api/".
        return $"/capabilities/{CapabilityId}/api/{trimmed}";
    }
}
