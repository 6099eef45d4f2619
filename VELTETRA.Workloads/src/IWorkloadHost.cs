using System.Threading.Tasks;
using System.Threading;
using System;
using System.Collections.Generic;
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Workloads;

/// <summary>
/// Represents a host capable of running workloads.
/// Implementations: LocalHost (this machine), RemoteHost (SSH target).
/// </summary>
public interface IWorkloadHost
{
    /// <summary>
    /// Unique identifier for this host.
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Human-readable name.
    /// </summary>
    string DisplayName { get; }
    
    /// <summary>
    /// Connection info and connectivity status.
    /// </summary>
    HostInfo Info { get; }

    /// <summary>
    /// Consistency state of this host.
    /// Connected means the live host transport is known good; Disconnected/Inconsistent are recoverable request-time states.
    /// </summary>
    WorkloadHostState State { get; }

    /// <summary>
    /// Check if the host is reachable and responsive.
    /// </summary>
    Task<bool> IsReachableAsync(CancellationToken ct = default);

    /// <summary>
    /// Check the definition's prerequisites against this host.
    /// </summary>
    Task<HostPrerequisiteCheckResult> CheckPrerequisitesAsync(IWorkloadDefinition definition, CancellationToken ct = default);

    /// <summary>
    /// Install a workload to this host.
    /// If specStages is supplied, those typed stages are used instead of the
    /// stages hardcoded in the definition (KnowledgeSpec stages
    /// take precedence when the caller has loaded a spec).
    /// </summary>
    Task<InstallResult> InstallAsync(IWorkloadDefinition definition, WorkloadInstanceConfig config, List<InstallStageSpec>? specStages = null, Action<InstallProgress>? onProgress = null, CancellationToken ct = default);

    /// <summary>
    /// Start a workload instance.
    /// </summary>
    Task<StartResult> StartAsync(IWorkloadDefinition definition, WorkloadInstanceConfig config, CancellationToken ct = default);

    /// <summary>
    /// Stop a running workload instance.
    /// </summary>
    Task StopAsync(int processId, CancellationToken ct = default);
    
    /// <summary>
    /// Check if a workload instance is running on this host.
    /// </summary>
    Task<bool> CheckHealthAsync(int port, HealthCheckSpec healthCheck, CancellationToken ct = default);

    /// <summary>
    /// Wait for a readiness condition after startup.
    /// Local workloads are healthy only when the process remains alive through
    /// the observation window and the port/HTTP probe agrees.
    /// </summary>
    Task<WorkloadHealthResult> WaitForHealthyAsync(int processId, int port, HealthCheckSpec healthCheck, TimeSpan timeout, CancellationToken ct = default);
    
    /// <summary>
    /// Uninstall a workload from this host.
    /// </summary>
    Task UninstallAsync(IWorkloadDefinition definition, WorkloadInstanceConfig config, CancellationToken ct = default);
}
