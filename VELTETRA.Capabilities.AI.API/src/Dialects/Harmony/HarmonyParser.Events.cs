namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

public enum HarmonyChannel
{
    /// <summary>
    /// Used when a header names no recognised channel, and as the parser's current channel outside
    /// a message.
    /// </summary>
    Unknown,
    Analysis,
    Commentary,
    Final,
}

public enum HarmonyStatus
{
    /// <summary>
    /// Normal comes from &lt;|end|&gt;, Call from &lt;|call|&gt;, and Return from &lt;|return|&gt;
    /// or from LeniencyD recovery at flush.
    /// </summary>
    Normal,
    Call,
    Return,
}

/// <summary>Token-level event from <see cref="HarmonyParser"/>.</summary>
public abstract record HarmonyEvent;

/// <summary>A message header was read up to <c>&lt;|message|&gt;</c>.</summary>
public sealed record HeaderStart(string Role, HarmonyChannel Channel, string? Recipient, string? Constrain) : HarmonyEvent;

/// <summary>Message content on a channel.</summary>
public sealed record ContentChunk(HarmonyChannel Channel, string Text) : HarmonyEvent;

/// <summary>A message closed with <c>&lt;|end|&gt;</c>, <c>&lt;|call|&gt;</c> or <c>&lt;|return|&gt;</c>.</summary>
public sealed record HeaderEnd(HarmonyChannel Channel, HarmonyStatus Status) : HarmonyEvent;
