namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Factory used by KnowledgeSpec-driven callers to obtain a WorkloadManager-compatible download strategy.
/// </summary>
public interface IWorkloadComponentDownloadStrategyFactory
{
    /// <summary>
    /// Create a fresh strategy instance for a workload install operation.
    /// </summary>
    IWorkloadComponentDownloadStrategy Create();
}
