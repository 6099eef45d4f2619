namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>One rendered conversation message.</summary>
public sealed record StoredMessage(long Id, string Role, string? Channel, string? Recipient, string Content, int TokenCount, DateTime CreatedAt);

/// <summary>A rolling summary covering the archived messages up to <see cref="CoversThroughMessageId"/>.</summary>
public sealed record StoredSummary(long Id, long CoversThroughMessageId, string Content, int TokenCount, DateTime CreatedAt);

/// <summary>A destructive tool call waiting for the user's approval.</summary>
public sealed record StoredPendingConfirmation(
    string Id, string ToolName, string ArgumentsJson, string Explanation, DateTime CreatedAt,
    bool Resolved = false, bool? Approved = null, DateTime? ResolvedAt = null);
