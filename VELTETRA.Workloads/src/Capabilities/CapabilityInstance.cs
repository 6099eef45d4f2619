namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// A capability installed/deployed on a host.
/// Tracks the overall lifecycle state of a capability.
/// </summary>
public class CapabilityInstance
{
    /// <summary>
    /// Defaults make a freshly built instance read as an uninstalled capability: empty id, Status
    /// "not_installed", no port and an empty WorkloadPorts map, until the fields are filled in.
    /// </summary>
    public string CapabilityId { get; set; } = string.Empty;
    
    /// <summary>
    /// Host this instance runs on. Null for LocalHost-only workloads (CapabilityType.Local).
    /// </summary>
    public string? HostId { get; set; }
    
    /// <summary>
    /// ID of the WorkloadInstance record in .VELTETRA.state (links to EntityState).
    /// </summary>
    public string WorkloadInstanceId { get; set; } = string.Empty;
    
    /// <summary>
    /// Lifecycle status, e.g. "not_installed".
    /// </summary>
    public string Status { get; set; } = "not_installed";
    
    /// <summary>
    /// Human-readable status message for UI display.
    /// </summary>
    public string? StatusMessage { get; set; }
    
    /// <summary>
    /// Error message if the status is an error.
    /// </summary>
    public string? Error { get; set; }
    
    /// <summary>
    /// Install progress details (only populated during install/deploy).
    /// </summary>
    public InstallProgress? InstallProgress { get; set; }
    
    /// <summary>
    /// Resolved service ports for this capability's workloads.
    /// </summary>
    public Dictionary<string, int> WorkloadPorts { get; set; } = new();
    
    /// <summary>
    /// Port the capability service is running on. Null if not running.
    /// </summary>
    public int? Port { get; set; }
    
    /// <summary>
    /// Whether this instance can be retried after an error.
    /// </summary>
    public bool CanRetry { get; set; }
}
