/*
 * Contract for one named candidate way of resolving a value, ranked by Priority. K is
 * contravariant, so an option that accepts a base type fits where a derived type is expected.
 */
namespace VELTETRA.Meta;

public interface IResolveOption<T>
{
    public int Priority { get; }
    public string HumanReadableName { get; }
    public Task<T> AttemptToResolve(string[] parameters, CancellationToken ct = default);
}

public interface IResolveOption<T, in K>
{
    public int Priority { get; }
    public string HumanReadableName { get; }
    public Task<T> AttemptToResolve(K parameters, CancellationToken ct = default);
}
