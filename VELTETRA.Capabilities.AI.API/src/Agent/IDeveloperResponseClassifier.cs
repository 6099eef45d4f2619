namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Decides whether a turn should surface the per-turn Developer-Mode toggle, given the turn's
/// final text and the tools called during the turn.
/// </summary>
public interface IDeveloperResponseClassifier
{
    /// <summary>
    /// toolsCalledThisTurn may be empty when the turn called no tools.
    /// </summary>
    bool IsDeveloperMode(string finalText, IReadOnlyCollection<string> toolsCalledThisTurn);
}
