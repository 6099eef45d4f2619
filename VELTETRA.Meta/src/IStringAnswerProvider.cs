/*
 * String-returning counterpart of the integer provider, with the same four overloads and the same
 * need to type a null argument.
 */
using System.Threading.Tasks;

namespace VELTETRA.Meta;

public interface IStringAnswerProvider
{
    public Task<string> AnswerAsync();
    public Task<string> AnswerAsync(CancellationToken ct = default);
    public Task<string> AnswerAsync(string[]? parameters = null, CancellationToken ct = default);
    public Task<string> AnswerAsync(string? parameter = null, CancellationToken ct = default);
}
