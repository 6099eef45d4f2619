namespace VELTETRA.Core.DTOs;

/// <summary>
/// Derived setup defaults for device onboarding flows
/// </summary>
public class DeviceSetupDefaultsResponseDTO
{
    /// <summary>
    /// Recommended first network mode for a device setup flow
    /// </summary>
    public required string NetworkMode { get; set; }

    /// <summary>
    /// Whether user management should be enabled by default
    /// </summary>
    public required bool MultiUserMode { get; set; }
}
