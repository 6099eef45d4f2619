/*
 * Defines the contract for a solution that retrieves LAN state and also reports the applicability
 * scope and identifier from its base interface.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

public interface ILANStateRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// Each overload takes an optional cancellation token and returns the LAN state inside a
    /// KnowledgeSolutionApplicationResult.
    /// </summary>
    public Task<KnowledgeSolutionApplicationResult<LANState>> Apply(string[] parameters, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<LANState>> Apply(string parameter, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<LANState>> Apply(CancellationToken ct = default);
}
