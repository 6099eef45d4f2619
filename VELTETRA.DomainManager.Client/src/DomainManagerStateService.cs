namespace VELTETRA.DomainManager.Client;

/// <summary>
/// Singleton service that holds the current domain manager state for this instance.
/// </summary>
public class DomainManagerStateService : IDomainManagerStateService
{
    /// <summary>
    /// Never replaced, since there is no setter, so updates change its properties in place and held
    /// references stay current.
    /// </summary>
    public DomainManagerState CurrentState { get; } = new();
}

/// <summary>
/// Access to the shared domain manager state. The state monitor updates it.
/// </summary>
public interface IDomainManagerStateService
{
    /// <summary>Gets the current domain manager state for this instance.</summary>
    DomainManagerState CurrentState { get; }
}
