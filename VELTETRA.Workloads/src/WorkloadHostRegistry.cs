/*
 * Keeps a thread-safe registry of workload hosts keyed by Id, and defines the record for one
 * workload instance. Register stores a host only if its Id is new, then logs it and raises
 * HostRegistered; Unregister removes it, logs it and raises HostUnregistered; GetHost and GetHosts
 * read the same dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Workloads;

public class WorkloadHostRegistry : IWorkloadHostRegistry
{
    /// <summary>
    /// ConcurrentDictionary lets Register, Unregister and the lookups run from several threads
    /// without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, IWorkloadHost> _hosts = new();
    private readonly ILogger<WorkloadHostRegistry> _logger;

    public event Action<IWorkloadHost>? HostRegistered;
    public event Action<string>? HostUnregistered;

    public WorkloadHostRegistry(ILogger<WorkloadHostRegistry> logger)
    {
        _logger = logger;
    }

    public void Register(IWorkloadHost host)
    {
        // The first host registered under an Id wins; a later host with the same Id is not stored,
        // only warned about, and raises no event.
        if (_hosts.TryAdd(host.Id, host))
        {
            _logger.LogInformation(
                "[WorkloadHosts] Registered host '{Id}' ({DisplayName}) — {OS}/{Arch}, RAM={Ram}MB, GPU={Gpu}",
                host.Id, host.DisplayName, host.Info.OS, host.Info.Architecture,
                host.Info.AvailableRamMB, host.Info.HasGpu);
            HostRegistered?.Invoke(host);
        }
        else
        {
            _logger.LogWarning("[WorkloadHosts] Host '{Id}' is already registered", host.Id);
        }
    }

    public void Unregister(string hostId)
    {
        // An unknown Id does nothing: no log and no event.
        if (_hosts.TryRemove(hostId, out var host))
        {
            _logger.LogInformation("[WorkloadHosts] Unregistered host '{Id}' ({DisplayName})", hostId, host.DisplayName);
            HostUnregistered?.Invoke(hostId);
        }
    }

    public IWorkloadHost? GetHost(string hostId) => _hosts.TryGetValue(hostId, out var host) ? host : null;
    /// <summary>
    /// ToList copies the current values, so the caller's list does not change with later
    /// registrations.
    /// </summary>
    public IReadOnlyList<IWorkloadHost> GetHosts() => _hosts.Values.ToList();
}

/// <summary>
/// Instance of a workload, multiple instances allowed per workload type.
/// </summary>
public class WorkloadInstance
{
    /// <summary>
    /// Each new instance gets a fresh GUID, so several instances of one workload stay distinct.
    /// </summary>
    public string InstanceId { get; set; } = Guid.NewGuid().ToString();
    public string WorkloadId { get; set; } = string.Empty;
    public string HostId { get; set; } = string.Empty;
    public WorkloadInstanceConfig Config { get; set; } = new();
    public WorkloadLifecycleState State { get; set; }
    public int? Port { get; set; }
    public int? ProcessId { get; set; }
    public string? StatusMessage { get; set; }
    public string? Error { get; set; }
    public InstallProgress? InstallProgress { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public bool ShouldBeRunning { get; set; }
}
