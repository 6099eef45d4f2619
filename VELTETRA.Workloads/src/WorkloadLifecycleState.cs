namespace VELTETRA.Workloads;

/// <summary>
/// Lifecycle state of a workload instance.
/// </summary>
public enum WorkloadLifecycleState
{
    /// <summary>
    /// As the first member, NotInstalled is the enum's default (zero) value.
    /// </summary>
    NotInstalled,
    Installing,
    Installed,
    Starting,
    Running,
    Stopping,
    Stopped,
    Error
}
