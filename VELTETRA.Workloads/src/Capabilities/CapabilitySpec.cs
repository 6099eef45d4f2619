namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// A capability as its spec file (knowledge/{id}.json beside the program) describes it:
/// the workloads it is made of, in install and start order.
/// </summary>
public class CapabilitySpec
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<CapabilityWorkloadSpec> Workloads { get; set; } = new();
}

/// <summary>
/// One workload of a capability.
/// </summary>
public class CapabilityWorkloadSpec
{
    public string WorkloadId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    /// <summary>Role in the capability, e.g. "inference", "sandbox", "api" (the api workload's port is the capability's).</summary>
    public string Role { get; set; } = string.Empty;
    /// <summary>Config values for the workload; "{workloadId.key}" takes another workload's value, e.g. "{ai-sandbox.port}".</summary>
    public Dictionary<string, string> Config { get; set; } = new();
    /// <summary>Ordered install stages; empty keeps the definition's own plan.</summary>
    public List<InstallStageSpec> InstallStages { get; set; } = new();
}
