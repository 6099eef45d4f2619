/*
 * Carries a host's identity, description and connection state, which are set once through the
 * constructor, while every operation method, from reachability checks through install, start,
 * stop, health and uninstall, throws NotImplementedException. Callers can therefore list and
 * display such a host and read or change its State, but any attempt to act on it fails.
 */
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Workloads.Hosts
{
    /// <summary>
    /// Placeholder for a host on a remote machine. All methods throw
    /// <see cref="NotImplementedException"/> until remote support exists.
    /// </summary>
    public class RemoteWorkloadHost : IWorkloadHost
    {
        public string Id { get; }
        public string DisplayName { get; }
        public HostInfo Info { get; }
        /// <summary>
        /// State is the only property with a public setter, so it can change after construction;
        /// Id, DisplayName and Info stay as the constructor set them.
        /// </summary>
        public WorkloadHostState State { get; set; }

        /// <summary>
        /// When no state argument is given the host starts as Disconnected; all arguments are
        /// stored as passed, with no null checks.
        /// </summary>
        public RemoteWorkloadHost(string id, string displayName,
            HostInfo info, WorkloadHostState state = WorkloadHostState.Disconnected)
        {
            Id = id;
            DisplayName = displayName;
            Info = info;
            State = state;
        }

        /// <summary>
        /// These members are not async, so the exception is thrown during the call itself instead
        /// of being placed in a returned Task; code that creates the task and awaits it later fails
        /// at creation.
        /// </summary>
        public Task<bool> IsReachableAsync(CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task<HostPrerequisiteCheckResult> CheckPrerequisitesAsync(IWorkloadDefinition definition,
            CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        /// <summary>
        /// onProgress is never invoked, because the call throws before any stage runs.
        /// </summary>
        public Task<InstallResult> InstallAsync(IWorkloadDefinition definition,
            WorkloadInstanceConfig config, List<InstallStageSpec>? specStages = null,
            Action<InstallProgress>? onProgress = null,
            CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task<StartResult> StartAsync(IWorkloadDefinition definition,
            WorkloadInstanceConfig config, CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task StopAsync(int processId, CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task<bool> CheckHealthAsync(int port, HealthCheckSpec healthCheck,
            CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task<WorkloadHealthResult> WaitForHealthyAsync(int processId, int port,
            HealthCheckSpec healthCheck, TimeSpan timeout, CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");

        public Task UninstallAsync(IWorkloadDefinition definition,
            WorkloadInstanceConfig config, CancellationToken ct = default)
            => throw new NotImplementedException("Remote host support is not yet implemented.");
    }
}
