/*
 * Asynchronously fetches ConnectionProgress for the attempt named by attemptId, optionally
 * cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Utils.Networking.Common;

public interface IReportProgress
{
    Task<ConnectionProgress> GetProgressAsync(string attemptId, CancellationToken ct = default);
}
