/*
 * Defines the contract for a solution that finds the primary wireless interface, with the
 * applicability scope and identifier required by its base interface.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

public interface IPrimaryWifiInterfaceRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// The overloads accept a string array, a single string, or nothing, and each takes an optional
    /// cancellation token.
    /// </summary>
    public Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(string[] parameters, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(string parameter, CancellationToken ct = default);
    public Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(CancellationToken ct = default);

}
