using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// Manages capability lifecycle: discovery, install, start, stop, uninstall.
/// All long-running operations are async with result types.
/// 
/// This is the PRIMARY API for dynamic capability management. It:
/// - Reads KnowledgeSpec from file (hardcoded capability plans are gone)
/// - Installs on first use by file path, not hardcoded service ID
/// - Resizes filesystem pools for future expansion
/// - Uses LocalLS/VectorRoot ownership for all local paths
/// </summary>
public interface ICapabilityManager
{
    /// <summary>
    /// Gets all available capability specs from the knowledge base directory.
    /// </summary>
    IReadOnlyList<CapabilitySpec> GetAvailableCapabilities();
    
    /// <summary>
    /// Gets all installed capability instances.
    /// </summary>
    IReadOnlyList<CapabilityInstance> GetInstalledCapabilities();
    
    /// <summary>
    /// Gets a specific capability by ID.
    /// </summary>
    CapabilityInstance? GetCapability(string capabilityId);

    /// <summary>
    /// Gets capabilities whose loaded KnowledgeSpec depends on the supplied workload definition.
    /// </summary>
    IReadOnlyList<CapabilitySpec> GetCapabilitiesDependingOn(string workloadDefinitionId);

    /// <summary>
    /// Gets the retained install stage plan for a capability without finalizing an
    /// active lifecycle operation.
    /// </summary>
    CapabilityInstallPlan? GetInstallPlan(string capabilityId);

    /// <summary>
    /// Gets the plan for an operation that is still in progress.
    /// Falls back to the persisted installation plan when no operation is active.
    /// </summary>
    CapabilityInstallPlan? GetActivePlan(string capabilityId);

    /// <summary>
    /// Installs a capability, running its KnowledgeSpec install stages.
    /// Forwards to WorkloadManager.InstallAsync with the lifecycle hooks in place.
    /// </summary>
    Task<CapabilityInstance> InstallAsync(string capabilityId, CancellationToken ct = default);

    /// <summary>
    /// Aborts an in-progress capability install or dependent-workload install with cleanup.
    /// </summary>
    Task CancelInstallAsync(string capabilityId);
    
    /// <summary>
    /// Starts an installed capability. Resizes VectorRoot pool first.
    /// Forwards to WorkloadManager.StartAsync with LocalLS path getter.
    /// </summary>
    Task<CapabilityInstance> StartAsync(string capabilityId, CancellationToken ct = default);
    
    /// <summary>
    /// Stops a running capability.
    /// Forwards to WorkloadManager.StopAsync.
    /// </summary>
    Task<CapabilityInstance> StopAsync(string capabilityId, CancellationToken ct = default);
    
    /// <summary>
    /// Uninstalls a capability, running its KnowledgeSpec uninstall action.
    /// Forwards to WorkloadManager.UninstallAsync.
    /// </summary>
    Task UninstallAsync(string capabilityId, CancellationToken ct = default);

    /// <summary>
    /// Auto-resume capabilities that were Installed and Running before last shutdown.
    /// </summary>
    Task AutoResumeAsync(CancellationToken ct = default);
}
