/*
 * Contract for asynchronously producing an integer answer. A bare null argument matches both the
 * string and the string-array overloads, so callers must cast it.
 */
using System.Threading.Tasks;

namespace VELTETRA.Meta;

public interface IIntegerAnswerProvider
{
    public Task<int> AnswerAsync();
    public Task<int> AnswerAsync(CancellationToken ct = default);
    public Task<int> AnswerAsync(string[]? parameters = null, CancellationToken ct = default);
    public Task<int> AnswerAsync(string? parameter = null, CancellationToken ct = default);
}
