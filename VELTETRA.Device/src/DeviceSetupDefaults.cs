/*
 * Returns fixed setup defaults, WPAN network mode with multi-user mode off, as an already
 * completed task, so callers can await them like the other device services.
 */
using VELTETRA.Networking.Capabilities.DTOs;
using System.Threading.Tasks;

namespace VELTETRA.Device;

public class SetupDefaults
{
    public required NetworkMode NetworkMode { get; set; }
    public required bool MultiUserMode { get; set; }
}

public interface IDeviceSetupDefaultsService
{
    Task<SetupDefaults> GetDeviceSetupDefaultsAsync();
}

public class DeviceSetupDefaultsService : IDeviceSetupDefaultsService
{
    public Task<SetupDefaults> GetDeviceSetupDefaultsAsync()
    {
        return Task.FromResult(new SetupDefaults()
        {
            NetworkMode = NetworkMode.WPAN,
            MultiUserMode = false
        });
    }
}
