/*
 * Contract for reading the host's current network state object; it declares no setter.
 */
using VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Networking.State
{
    public interface IHostNetworkStateService
    {
        HostNetworkState CurrentState { get; }
    }
}
