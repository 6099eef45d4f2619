using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Workloads;

/// <summary>
/// Manages workload lifecycle: install, start, stop, uninstall.
/// </summary>
public interface IWorkloadManager
{
    /// <summary>
    /// Load persisted workload instances.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Get all available workload definitions.
    /// </summary>
    IReadOnlyList<IWorkloadDefinition> GetDefinitions();

    /// <summary>
    /// Get all installed workload instances.
    /// </summary>
    IReadOnlyList<WorkloadInstance> GetInstances();

    /// <summary>
    /// Get instances for a specific workload.
    /// </summary>
    IReadOnlyList<WorkloadInstance> GetInstances(string workloadId);

    /// <summary>
    /// Get a specific instance by ID.
    /// </summary>
    WorkloadInstance? GetInstance(string instanceId);

    /// <summary>
    /// Install a workload to a host.
    /// If installStages is supplied, those stages are used for the install plan
    /// instead of any hardcoded stages in the definition (KnowledgeSpec
    /// stages are the canonical source when a spec is loaded).
    /// </summary>
    Task<WorkloadInstance> InstallAsync(string workloadId, string hostId, Dictionary<string, string>? configOverrides = null, List<InstallStageSpec>? installStages = null, Action<InstallProgress>? onProgress = null, CancellationToken ct = default);

    /// <summary>
    /// Start an installed workload instance.
    /// </summary>
    Task<WorkloadInstance> StartAsync(string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Stop a running workload instance.
    /// </summary>
    Task<WorkloadInstance> StopAsync(string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Uninstall a workload instance.
    /// </summary>
    Task UninstallAsync(string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Stop all running workload instances, for process shutdown.
    /// </summary>
    Task ShutdownAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Clean up an orphaned shared workload directory after its last instance is deleted.
    /// </summary>
    Task CleanupOrphanedWorkloadDirectoryAsync(string workloadDefinitionId);
}
