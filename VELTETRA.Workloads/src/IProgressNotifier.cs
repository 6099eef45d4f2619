using System.Threading.Tasks;

namespace VELTETRA.Workloads;

/// <summary>
/// Interface for notifying UI clients about workload progress.
/// </summary>
public interface IProgressNotifier
{
    /// <summary>
    /// Notify that progress has been made on a workload operation.
    /// </summary>
    Task NotifyProgressAsync(string capabilityId, InstallProgress progress, string state);
    
    /// <summary>
    /// Notify that a workload's state has changed.
    /// </summary>
    Task NotifyStateChangedAsync(string capabilityId, string state, string statusMessage);
}
