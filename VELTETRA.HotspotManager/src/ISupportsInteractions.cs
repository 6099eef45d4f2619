namespace VELTETRA.Interactions;

/// <summary>
/// A component that is driven by typed verbs (for example from a console program).
/// </summary>
public interface ISupportsInteractions
{
	List<string> Verbs { get; }

	bool IsReady { get; }

	/// <summary>
	/// Both parameters and dependencyTcs default to null, so implementations must accept their
	/// absence.
	/// </summary>
	Task ProcessVerb(string verb, CancellationToken ct, string[] parameters = null, TaskCompletionSource<bool> dependencyTcs = null);
}
