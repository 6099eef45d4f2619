/*
 * Contract for one way of retrieving a value of type T, giving its name, the tools it needs and
 * three RetrieveAsync overloads.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Common;

public interface IRetrievalStrategy<T>
{
    string Name { get; }
    string[] RequiredTools { get; }

    Task<T> RetrieveAsync(CancellationToken ct = default);
    Task<T> RetrieveAsync(string parameter, CancellationToken ct = default);
    Task<T> RetrieveAsync(string[] parameters, CancellationToken ct = default);
}
