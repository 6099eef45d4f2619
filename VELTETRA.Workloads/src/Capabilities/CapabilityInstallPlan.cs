namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// The result of planning an install: filtered to eligible hosts.
/// </summary>
public class CapabilityInstallPlan
{
    /// <summary>
    /// Non-nullable strings and lists start empty, so readers of a plan never meet null in them
    /// unless a caller assigns null.
    /// </summary>
    public string CapabilityId { get; set; } = string.Empty;
    public string CapabilityName { get; set; } = string.Empty;
    public List<WorkloadInstallStep> Workloads { get; set; } = new();
    public bool Feasible { get; set; }
    public List<string> Blockers { get; set; } = new();
}

/// <summary>
/// A workload within an install plan, annotated with the hosts it can run on.
/// </summary>
public class WorkloadInstallStep
{
    public string WorkloadId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string WorkloadDisplayName { get; set; } = string.Empty;
    public string WorkloadDescription { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// Hosts this workload can run on. Reasons for rejected hosts are kept separately in
    /// IncompatibilityReasons, not paired by index.
    /// </summary>
    public List<string> CompatibleHostIds { get; set; } = new();
    public List<string> IncompatibilityReasons { get; set; } = new();

    /// <summary>Which host was selected for this workload (null if no host could be found).</summary>
    public string? TargetHostId { get; set; }
    /// <summary>Display label for the selected host (hostname or "LocalHost").</summary>
    public string? TargetHostName { get; set; }
    /// <summary>True if this workload was already installed and doesn't need installation.</summary>
    public bool AlreadyInstalled { get; set; }
    /// <summary>Host on which the workload was found already installed, if any.</summary>
    public string? AlreadyInstalledOnHostId { get; set; }

    /// <summary>Ordered install stages from the capability manifest.</summary>
    public List<CapabilityInstallStageInfo> Stages { get; set; } = new();
}

/// <summary>
/// Lightweight install stage info for UI display (subset of InstallStageSpec).
/// </summary>
public class CapabilityInstallStageInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    /// <summary>
    /// Nullable, so a stage without an estimate stays distinct from one estimated at zero seconds.
    /// </summary>
    public int? EstimatedDurationSeconds { get; set; }
}
