namespace VELTETRA.Networking.WireGuard.Platform;

/// <summary>
///     Platform-specific ops: assign IP to interface and add route.
/// </summary>
public interface IPlatformInterfaceConfigurator
{
    /// <summary>
    ///     Assigns inner IP and subnet to the WireGuard interface and adds route to the peer inner IP (/32).
    /// </summary>
    Task ConfigureAsync(string interfaceName, string innerIp, string innerSubnetCidr, string peerInnerIp, CancellationToken ct);
}
