using System.Threading.Tasks;
using System.Collections.Generic;
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Workloads;

/// <summary>
/// Defines a workload type -- what can be installed and how.
/// Definitions are the "blueprint" for a workload.
/// </summary>
public interface IWorkloadDefinition
{
    /// <summary>
    /// Unique identifier for this workload definition (e.g., "memory-manager").
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Human-readable name (e.g., "Memory Manager").
    /// </summary>
    string DisplayName { get; }
    
    /// <summary>
    /// Description of what this workload does.
    /// </summary>
    string Description { get; }
    
    /// <summary>
    /// Requirements this workload needs from the host.
    /// </summary>
    WorkloadRequirements Requirements { get; }
    
    /// <summary>
    /// Check if a host meets the requirements to run this workload.
    /// </summary>
    Task<PrerequisiteCheckResult> CheckPrerequisitesAsync(HostInfo host, System.Threading.CancellationToken ct = default);
    
    /// <summary>
    /// Get the installation plan for this workload on a specific host.
    /// </summary>
    InstallPlan GetInstallPlan(HostInfo host, WorkloadInstanceConfig config, List<InstallStageSpec>? specStages = null);
    
    /// <summary>
    /// Get the startup command and arguments for this workload instance.
    /// </summary>
    StartCommand GetStartCommand(HostInfo host, WorkloadInstanceConfig config);
    
    /// <summary>
    /// Get health check configuration for verifying this workload is running.
    /// </summary>
    HealthCheckSpec GetHealthCheck();
}
