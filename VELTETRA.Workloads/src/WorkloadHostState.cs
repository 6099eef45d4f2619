namespace VELTETRA.Workloads;

/// <summary>
/// Tracks whether a workload host's live transport reflects reality.
///
/// Both Disconnected and Inconsistent are recoverable degraded states. They mean
/// "this host's transport needs attention before trusting managed workload state";
/// they are not terminal and should not stop UI, background-maintenance, or
/// cleanup-only recovery flows from re-probing the host.
/// </summary>
public enum WorkloadHostState
{
    /// <summary>
    /// Connected is the only value whose transport needs no attention before managed workload state
    /// is relied on.
    /// </summary>
    Connected,     // Live transport is alive and known good
    Disconnected,  // Recoverable: live transport is not connected/reachable
    Inconsistent   // Recoverable: transport object looks present/stale, but its authoritative state is false
}
