/*
 * Gives a Linux WireGuard interface its inner address, brings it up and routes the peer's inner
 * address through it, using three `ip` commands run in sequence; the first command that fails
 * throws, and the later ones do not run.
 */
using Microsoft.Extensions.Logging;

namespace VELTETRA.Networking.WireGuard.Platform;

/// <summary>
///     Linux: configures the interface with iproute2 (`ip`).
/// </summary>
public class LinuxInterfaceConfigurator : IPlatformInterfaceConfigurator
{
    private readonly ILogger<LinuxInterfaceConfigurator> _logger;

    public LinuxInterfaceConfigurator(ILogger<LinuxInterfaceConfigurator> logger)
    {
        _logger = logger;
    }

    public async Task ConfigureAsync(string interfaceName, string innerIp, string innerSubnetCidr, string peerInnerIp, CancellationToken ct)
    {
        var prefixLength = innerSubnetCidr[(innerSubnetCidr.IndexOf('/') + 1)..];
        await InterfaceCommand.RunAsync(_logger, "ip", ["address", "add", $"{innerIp}/{prefixLength}", "dev", interfaceName], ct);
        await InterfaceCommand.RunAsync(_logger, "ip", ["link", "set", "dev", interfaceName, "up"], ct);
        await InterfaceCommand.RunAsync(_logger, "ip", ["route", "add", $"{peerInnerIp}/32", "dev", interfaceName], ct);
    }
}
