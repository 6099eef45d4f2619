using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Strategy boundary for resolving and downloading a workload-declared component.
/// Implementations own the path/release details; WorkloadManager remains generic.
/// </summary>
public interface IWorkloadComponentDownloadStrategy
{
    /// <summary>
    /// Stable strategy identifier matching WorkloadComponentDownloadRequest.StrategyId.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Resolve, download, verify, and install the component.
    /// </summary>
    Task<InstallResult> DownloadAsync(
        WorkloadComponentDownloadRequest request,
        Action<InstallProgress> onProgress,
        CancellationToken ct = default);
}
