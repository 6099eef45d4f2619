using System;
using System.Collections.Generic;

namespace VELTETRA.Workloads;

/// <summary>
/// Registry of available workload hosts.
/// </summary>
public interface IWorkloadHostRegistry
{
    /// <summary>
    /// Register a new host.
    /// </summary>
    void Register(IWorkloadHost host);
    
    /// <summary>
    /// Unregister a host.
    /// </summary>
    void Unregister(string hostId);
    
    /// <summary>
    /// Get a host by ID.
    /// </summary>
    IWorkloadHost? GetHost(string hostId);
    
    /// <summary>
    /// Get all registered hosts.
    /// </summary>
    IReadOnlyList<IWorkloadHost> GetHosts();
    
    /// <summary>
    /// Event raised when a host is registered.
    /// </summary>
    event Action<IWorkloadHost>? HostRegistered;
    
    /// <summary>
    /// Event raised when a host is unregistered.
    /// </summary>
    event Action<string>? HostUnregistered;
}
