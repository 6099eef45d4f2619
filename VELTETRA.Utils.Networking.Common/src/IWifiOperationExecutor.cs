/*
 * Defines asynchronous Wi-Fi operations that take several string parameters or a single one,
 * optionally cancellable, each producing a WifiOperationResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Utils.Networking.Common;

/// <summary>
/// Contract for WIFI operations controllers.
/// </summary>
public interface IWifiOperationExecutor
{
    Task<WifiOperationResult> Execute(string[] parameters, CancellationToken ct = default);

    Task<WifiOperationResult> Execute(string parameter, CancellationToken ct = default);
}
