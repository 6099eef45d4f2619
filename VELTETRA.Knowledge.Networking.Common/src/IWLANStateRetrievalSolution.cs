/*
 * Defines the contract for a solution that retrieves WLAN state, together with the applicability
 * scope and identifier from its base interface.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

public interface IWLANStateRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// Parameters may be passed as an array, as one string, or left out; each call can be
    /// cancelled.
    /// </summary>
    public Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(string[] parameters, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(string parameter, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(CancellationToken ct = default);
}
