/*
 * Exposes one host network state object per service instance, which callers change in place
 * because the property has no setter.
 */
using VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Networking.State
{
    public class HostNetworkStateService : IHostNetworkStateService
    {
        public HostNetworkState CurrentState { get; } = new HostNetworkState();
    }
}
