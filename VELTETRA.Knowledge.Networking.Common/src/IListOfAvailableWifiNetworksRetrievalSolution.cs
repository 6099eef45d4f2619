/*
 * Defines the contract for a solution that lists the Wi-Fi networks currently available, each as a
 * WifiNetworkInformation. It also exposes the applicability scope and identifier from its base
 * interface.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

public interface IListOfAvailableWifiNetworksRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// Callers can pass several string parameters, one, or none; every form can be cancelled.
    /// </summary>
    public Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(string[] parameters, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(string parameter, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(CancellationToken ct = default);
}
