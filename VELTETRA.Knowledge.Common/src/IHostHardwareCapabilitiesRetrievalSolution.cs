/*
 * Contract for solutions that report host hardware as a HostHardwareCapabilities value; unlike
 * IKnowledgeSolution<T>, it declares no Action, only the scope, subject and three Apply overloads.
 */
using System.Threading;
using System.Threading.Tasks;
using VELTETRA.Knowledge.Common.DTOs;

namespace VELTETRA.Knowledge.Common;

public interface IHostHardwareCapabilitiesRetrievalSolution : IHaveApplicabilityScopeAndIdentifier
{
    public Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(string[] parameters,
        CancellationToken ct = default);

    public Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>>
        Apply(string parameter, CancellationToken ct = default);

    public Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(
        CancellationToken ct = default);
}
