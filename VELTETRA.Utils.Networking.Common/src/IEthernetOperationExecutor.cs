/*
 * Defines asynchronous Ethernet operations that take either several string parameters or a single
 * one, accept optional cancellation, and yield an EthernetOperationResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Utils.Networking.Common;

/// <summary>
/// Contract for Ethernet operations controllers.
/// </summary>
public interface IEthernetOperationExecutor
{
    Task<EthernetOperationResult> Execute(string[] parameters, CancellationToken ct = default);

    Task<EthernetOperationResult> Execute(string parameter, CancellationToken ct = default);
}
