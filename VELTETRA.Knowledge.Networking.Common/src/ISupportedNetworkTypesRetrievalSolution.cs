/*
 * Defines the contract for a solution that reports which network types are supported, alongside
 * the applicability scope and identifier from its base interface.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Networking.Capabilities.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

public interface ISupportedNetworkTypesRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// All three overloads return a SupportedNetworkTypes inside the shared result wrapper and
    /// accept an optional cancellation token.
    /// </summary>
    public Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(string[] parameters, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(string parameter, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(CancellationToken ct = default);
}
