namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>
/// Persisted conversation history for one microagent: live messages, rolling summaries,
/// and pending confirmations.
/// </summary>
public interface IConversationStore
{
    /// <summary>
    /// Append one rendered message to the live conversation. Returns the row id.
    /// </summary>
    long AppendMessage(string role, string channel, string? recipient, string content);

    /// <summary>Load live messages.</summary>
    IReadOnlyList<StoredMessage> LoadLiveMessages();

    /// <summary>The newest Summary row, or <c>null</c> if none exists yet.</summary>
    StoredSummary? LatestSummary();

    /// <summary>Token count across the live messages.</summary>
    int CountLiveTokens();

    /// <summary>
    /// Reset the owning microagent's conversation.
    /// </summary>
    long ResetConversation();

    /// <summary>
    /// Wipe this microagent's stored conversation data. Returns the number of rows wiped.
    /// </summary>
    int ClearAll();

    /// <summary>
    /// Insert a new Summary row and return its row id.
    /// </summary>
    long InsertSummary(long coversThroughMessageId, string content, int tokenCount);

    /// <summary>
    /// Archive live message rows up to and including <paramref name="throughMessageId"/>.
    /// </summary>
    void ArchiveMessagesUpTo(long throughMessageId);

    /// <summary>Insert a pending-confirmation record.</summary>
    void InsertPendingConfirmation(StoredPendingConfirmation row);

    /// <summary>Fetch by id, or null if unknown.</summary>
    StoredPendingConfirmation? GetPendingConfirmation(string id);

    /// <summary>List unresolved pending confirmations.</summary>
    IReadOnlyList<StoredPendingConfirmation> ListUnresolvedConfirmations();

    /// <summary>Mark a pending confirmation approved or denied.</summary>
    void ResolveConfirmation(string id, bool approved);
}
