/*
 * Contract for asynchronously producing a yes/no answer. As with the other providers, a null
 * argument must be typed, because it fits both parameter overloads.
 */
using System.Threading.Tasks;

namespace VELTETRA.Meta;

public interface IIsTrueAnswerProvider
{
    public Task<bool> IsTrueAsync();
    public Task<bool> IsTrueAsync(CancellationToken ct = default);
    public Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default);
    public Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default);
}
