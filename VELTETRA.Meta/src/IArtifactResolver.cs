/*
 * Asynchronous contracts for producing a value of type T, either from string arguments or, in the
 * second form, from one typed argument K.
 */
namespace VELTETRA.Meta;

public interface IArtifactResolver<T>
{
    public Task<T> ResolveAsync();
    public Task<T> ResolveAsync(CancellationToken ct);
    public Task<T> ResolveAsync(string[] parameters, CancellationToken ct = default);
    public Task<T> ResolveAsync(string parameter, CancellationToken ct = default);
}

public interface IArtifactResolver<T, K>
{
    public Task<T> ResolveAsync(K parameters, CancellationToken ct = default);
}
